-- Broadcasts (one text to every consenting cell of a client that carries the broadcast's tags)
-- and uploads (files of cells the merchant administration, another program, queued for adding).
-- A worker program takes both through the API, marks them processing, then complete.
CREATE TABLE client_cell_broadcast (
  broadcast_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  user_id INT UNSIGNED NOT NULL,
  message TEXT NOT NULL,
  did VARCHAR(13) NULL,                    -- the sending number; the client's default when NULL
  language VARCHAR(5) NOT NULL DEFAULT 'en',
  is_account TINYINT(1) NOT NULL DEFAULT 0,   -- goes to cells consenting to account messages
  is_marketing TINYINT(1) NOT NULL DEFAULT 0, -- goes to cells consenting to promotional messages
  notify VARCHAR(255) NULL,                -- who gets the statistics mail
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  processing DATETIME NULL,
  completed DATETIME NULL,
  sent INT UNSIGNED NULL,
  KEY ix_broadcast_pending (completed, processing, created)
);

CREATE TABLE cell_broadcast_tag (
  broadcast_id BIGINT UNSIGNED NOT NULL,
  tag_id INT UNSIGNED NOT NULL,
  PRIMARY KEY (broadcast_id, tag_id)
);

-- An upload: its id is 40 letters or digits, given by the merchant administration.
CREATE TABLE cell_queue_meta (
  queue_id VARCHAR(40) PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  user_id INT UNSIGNED NOT NULL,
  did VARCHAR(13) NULL,
  opt_in VARCHAR(16) NULL,                 -- the opt-in method asked of the added cells
  opt_accept TINYINT(1) NOT NULL DEFAULT 0,   -- send the opt-in text to the added cells
  opt_in_consent TINYINT(1) NOT NULL DEFAULT 0,
  remove_tags TINYINT(1) NOT NULL DEFAULT 0,
  file VARCHAR(255) NULL,
  notify VARCHAR(255) NULL,
  queued DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  processing DATETIME NULL,
  completed DATETIME NULL,
  added INT UNSIGNED NULL,
  dispatched INT UNSIGNED NULL,
  KEY ix_queue_pending (completed, processing, queued)
);

-- The cells of an upload; tags and employees (e-mail addresses) are comma separated, variables
-- the JSON that DataContractJsonSerializer writes for a dictionary: [{"Key":..,"Value":..}].
CREATE TABLE cell_queue (
  queued_cell_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  queue_id VARCHAR(40) NOT NULL,
  cell VARCHAR(15) NOT NULL,
  label VARCHAR(29),
  account VARCHAR(29) NULL,
  dob DATE NULL,
  language VARCHAR(5) NULL,
  tags VARCHAR(1024) NULL,
  employees VARCHAR(1024) NULL,
  variables TEXT NULL,
  KEY ix_cell_queue (queue_id)
);

DELIMITER //

CREATE PROCEDURE PROC_Acquire_Client_Cell_Tags(IN ClientId INT UNSIGNED)
BEGIN
  SELECT tag_id, tag FROM client_cell_tag WHERE client_id = ClientId ORDER BY tag;
END //

-- IsAccount and IsMarketing come as the request's text ('true', 'false', empty) or as 1/0.
CREATE PROCEDURE PROC_Insert_Client_Cell_Broadcast(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED,
  IN Message TEXT, IN DId VARCHAR(13), IN Language VARCHAR(5), IN IsAccount VARCHAR(5),
  IN IsMarketing VARCHAR(5), IN Notify VARCHAR(255))
BEGIN
  INSERT INTO client_cell_broadcast (client_id, user_id, message, did, language, is_account, is_marketing, notify)
  VALUES (ClientId, UserId, Message, NULLIF(DId, ''), Language,
          COALESCE(LOWER(IsAccount) IN ('1', 'true'), 0), COALESCE(LOWER(IsMarketing) IN ('1', 'true'), 0),
          NULLIF(Notify, ''));
  SELECT LAST_INSERT_ID() AS broadcast_id;
END //

CREATE PROCEDURE PROC_Insert_Cell_Broadcast_Tag(IN BroadcastId BIGINT UNSIGNED, IN TagId INT UNSIGNED)
BEGIN
  INSERT IGNORE INTO cell_broadcast_tag (broadcast_id, tag_id) VALUES (BroadcastId, TagId);
END //

-- Broadcasts not yet taken by the worker, oldest first (100 when no count is given).
CREATE PROCEDURE PROC_Acquire_Pending_Cell_Broadcasts(IN MaxResults SMALLINT UNSIGNED)
BEGIN
  DECLARE n INT DEFAULT COALESCE(MaxResults, 100);
  SELECT b.broadcast_id, b.client_id, c.dba_name AS client_name, b.user_id,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS user,
         b.message,
         COALESCE(b.did, (SELECT d.did FROM client_did d WHERE d.client_id = b.client_id
                          ORDER BY d.is_default DESC, d.did_id LIMIT 1)) AS did,
         b.is_account AS account, b.is_marketing AS marketing, b.language, b.notify, c.time_zone_offset
  FROM client_cell_broadcast b
  JOIN client c ON c.client_id = b.client_id
  LEFT JOIN client_user u ON u.user_id = b.user_id
  WHERE b.processing IS NULL AND b.completed IS NULL
  ORDER BY b.created, b.broadcast_id
  LIMIT n;
END //

-- The client's cells that carry one of the broadcast's tags (any cell when it has none) and
-- consent, unstopped, to the kind of message it is.
CREATE PROCEDURE PROC_Acquire_Broadcast_Recipients(IN BroadcastId BIGINT UNSIGNED, IN ClientId INT UNSIGNED)
BEGIN
  SELECT cc.cell, cc.label
  FROM client_cell_broadcast b
  JOIN client_cell cc ON cc.client_id = b.client_id
  WHERE b.broadcast_id = BroadcastId AND b.client_id = ClientId
    AND ((b.is_account = 1 AND cc.is_account = 1 AND cc.stopped_account IS NULL)
      OR (b.is_marketing = 1 AND cc.is_marketed = 1 AND cc.stopped_market IS NULL))
    AND (NOT EXISTS (SELECT 1 FROM cell_broadcast_tag t WHERE t.broadcast_id = b.broadcast_id)
      OR EXISTS (SELECT 1 FROM cell_broadcast_tag t
                 JOIN client_cell_tag_link l ON l.tag_id = t.tag_id
                 WHERE t.broadcast_id = b.broadcast_id AND l.client_cell_id = cc.client_cell_id))
  ORDER BY cc.cell;
END //

CREATE FUNCTION FUNC_Does_Broadcast_Exist(BroadcastId BIGINT UNSIGNED, ClientId INT UNSIGNED) RETURNS TINYINT(1)
BEGIN
  DECLARE found TINYINT(1) DEFAULT 0;
  SELECT COUNT(*) > 0 INTO found FROM client_cell_broadcast
  WHERE broadcast_id = BroadcastId AND client_id = ClientId;
  RETURN found;
END //

-- Takes the broadcast for the worker; is_already_processing is true when it was taken before.
CREATE PROCEDURE PROC_Mark_Broadcast_Processing(IN BroadcastId BIGINT UNSIGNED)
BEGIN
  DECLARE is_already_processing TINYINT(1) DEFAULT 0;
  UPDATE client_cell_broadcast SET processing = NOW()
  WHERE broadcast_id = BroadcastId AND processing IS NULL AND completed IS NULL;
  SET is_already_processing = (ROW_COUNT() = 0);
  SELECT is_already_processing;
END //

-- True when the broadcast was marked complete now, false when it was complete before.
CREATE PROCEDURE PROC_Mark_Broadcast_Complete(IN BroadcastId BIGINT UNSIGNED, IN Sent INT UNSIGNED)
BEGIN
  DECLARE marked TINYINT(1) DEFAULT 0;
  UPDATE client_cell_broadcast SET completed = NOW(), sent = Sent
  WHERE broadcast_id = BroadcastId AND completed IS NULL;
  SET marked = (ROW_COUNT() > 0);
  SELECT marked;
END //

CREATE PROCEDURE PROC_Acquire_Cell_Broadcast_Meta_Data(IN BroadcastId BIGINT UNSIGNED)
BEGIN
  SELECT c.dba_name AS client_name,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS user,
         b.message,
         COALESCE(b.did, (SELECT d.did FROM client_did d WHERE d.client_id = b.client_id
                          ORDER BY d.is_default DESC, d.did_id LIMIT 1)) AS did,
         b.notify, c.time_zone_offset
  FROM client_cell_broadcast b
  JOIN client c ON c.client_id = b.client_id
  LEFT JOIN client_user u ON u.user_id = b.user_id
  WHERE b.broadcast_id = BroadcastId;
END //

CREATE PROCEDURE PROC_Acquire_Broadcast_Tags(IN BroadcastId BIGINT UNSIGNED)
BEGIN
  SELECT g.tag FROM cell_broadcast_tag t JOIN client_cell_tag g ON g.tag_id = t.tag_id
  WHERE t.broadcast_id = BroadcastId ORDER BY g.tag;
END //

-- Uploads not yet taken by the worker, oldest first (100 when no count is given).
CREATE PROCEDURE PROC_Acquire_Pending_Cell_Meta(IN MaxResults SMALLINT UNSIGNED)
BEGIN
  DECLARE n INT DEFAULT COALESCE(MaxResults, 100);
  SELECT q.queue_id, q.client_id, c.dba_name AS client_name, q.user_id,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS user_name,
         q.did, q.opt_in, q.opt_accept, q.opt_in_consent, q.remove_tags, q.file,
         c.legacy_api, q.notify, c.time_zone_offset AS "offset"
  FROM cell_queue_meta q
  JOIN client c ON c.client_id = q.client_id
  LEFT JOIN client_user u ON u.user_id = q.user_id
  WHERE q.processing IS NULL AND q.completed IS NULL
  ORDER BY q.queued, q.queue_id
  LIMIT n;
END //

CREATE PROCEDURE PROC_Acquire_Queued_Cells(IN QueueId VARCHAR(40), IN ClientId INT UNSIGNED)
BEGIN
  SELECT cq.cell, cq.label, cq.account, cq.dob, cq.language, cq.tags, cq.employees, cq.variables,
         q.did, q.opt_in, q.opt_accept
  FROM cell_queue cq
  JOIN cell_queue_meta q ON q.queue_id = cq.queue_id
  WHERE cq.queue_id = QueueId AND q.client_id = ClientId
  ORDER BY cq.queued_cell_id;
END //

CREATE FUNCTION FUNC_Does_Upload_Exist(QueueId VARCHAR(40), ClientId INT UNSIGNED) RETURNS TINYINT(1)
BEGIN
  DECLARE found TINYINT(1) DEFAULT 0;
  SELECT COUNT(*) > 0 INTO found FROM cell_queue_meta
  WHERE queue_id = QueueId AND client_id = ClientId;
  RETURN found;
END //

CREATE PROCEDURE PROC_Mark_Cell_Queue_Processing(IN QueueId VARCHAR(40), IN ClientId INT UNSIGNED)
BEGIN
  DECLARE is_already_processing TINYINT(1) DEFAULT 0;
  UPDATE cell_queue_meta SET processing = NOW()
  WHERE queue_id = QueueId AND client_id = ClientId AND processing IS NULL AND completed IS NULL;
  SET is_already_processing = (ROW_COUNT() = 0);
  SELECT is_already_processing;
END //

CREATE PROCEDURE PROC_Mark_Cell_Queue_Complete(IN ClientId INT UNSIGNED, IN QueueId VARCHAR(40),
  IN Added INT UNSIGNED, IN Dispatched INT UNSIGNED)
BEGIN
  DECLARE marked TINYINT(1) DEFAULT 0;
  UPDATE cell_queue_meta SET completed = NOW(), added = Added, dispatched = Dispatched
  WHERE queue_id = QueueId AND client_id = ClientId AND completed IS NULL;
  SET marked = (ROW_COUNT() > 0);
  SELECT marked;
END //

CREATE PROCEDURE PROC_Acquire_Cell_Queue_Meta_Data(IN QueueId VARCHAR(40))
BEGIN
  SELECT c.dba_name AS client_name, q.file, q.notify, q.opt_in, q.opt_in_consent, c.time_zone_offset
  FROM cell_queue_meta q
  JOIN client c ON c.client_id = q.client_id
  WHERE q.queue_id = QueueId;
END //

DELIMITER ;
