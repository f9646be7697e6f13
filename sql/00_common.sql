-- Tables of the common library: the action journal and the mail queue.
CREATE TABLE action_journal (
  journal_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  action VARCHAR(64) NOT NULL,
  message TEXT,
  affected_items VARCHAR(255),
  posted DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE mail_queue (
  mail_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  origin VARCHAR(128),
  subject VARCHAR(255),
  body MEDIUMTEXT,
  content_type VARCHAR(64),
  recipients TEXT,
  queued DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  sent DATETIME NULL
);
