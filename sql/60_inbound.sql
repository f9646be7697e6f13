-- Inbound texts: a client's own keywords, who used them and who is told, the push notifications
-- queued for the client's devices, and the notifications a DID sends on each inbound text.
-- Keywords, their notify lists and DID notifications are entered by the merchant administration.

-- A client's keyword, for one of its DIDs (did NULL: any of them). account/market: texting it
-- gives that consent; reply: texted back at once; message: the alternate response, sent from
-- message_did when set, confirming the opt-in that response_type (OptInMethods) names;
-- welcome_message: sent instead of the default welcome when the cell then verifies.
CREATE TABLE client_keyword (
  keyword_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  did VARCHAR(11) NULL,
  keyword VARCHAR(15) NOT NULL,
  account TINYINT(1) NOT NULL DEFAULT 0,
  market TINYINT(1) NOT NULL DEFAULT 0,
  reply VARCHAR(512),
  response_type VARCHAR(20) NOT NULL DEFAULT 'OIM_NONE',
  message VARCHAR(512),
  message_did VARCHAR(11),
  welcome_message VARCHAR(512),
  deleted TINYINT(1) NOT NULL DEFAULT 0,
  KEY ix_client_keyword (client_id)
);

-- Each cell that texted a keyword: how often, and whether its custom welcome went out.
CREATE TABLE client_keyword_utilization (
  utilization_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  keyword_id INT UNSIGNED NOT NULL,
  cell VARCHAR(15) NOT NULL,
  utilized INT UNSIGNED NOT NULL DEFAULT 1,
  first_utilized DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  last_utilized DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  welcomed TINYINT(1) NOT NULL DEFAULT 0,
  welcomed_when DATETIME NULL,
  UNIQUE KEY ux_keyword_cell (keyword_id, cell)
);

-- The client's users told when a keyword is texted, by text and/or by email.
CREATE TABLE client_keyword_notify (
  keyword_id INT UNSIGNED NOT NULL,
  user_id INT UNSIGNED NOT NULL,
  by_cell TINYINT(1) NOT NULL DEFAULT 0,
  by_email TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (keyword_id, user_id)
);

-- One notification per open device of the client's users for each inbound text; another
-- program takes them in batches and delivers them.
CREATE TABLE push_notification (
  push_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  user_id INT UNSIGNED NOT NULL,
  device_id BIGINT UNSIGNED NOT NULL,
  client_cell_id BIGINT UNSIGNED NOT NULL,
  did VARCHAR(13),
  sender VARCHAR(15),                    -- the cell that texted
  alert VARCHAR(512),                    -- what it texted
  type VARCHAR(20) NOT NULL DEFAULT 'sms',
  batch VARCHAR(40) NULL,                -- the batch that took it for delivery
  queued DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  delivered DATETIME NULL,
  KEY ix_push_pending (delivered, batch)
);

-- What a DID does on each inbound text: an email (DNT_EMAIL) or a web-service call
-- (DNT_WEB_SERVICE). content is kept compressed (gzip, base64); its leading "Name: value" lines
-- are a web-service call's headers.
CREATE TABLE did_notification (
  notification_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  did VARCHAR(11) NOT NULL,
  type VARCHAR(20) NOT NULL,
  recipient VARCHAR(512) NOT NULL,
  method VARCHAR(8),
  content_type VARCHAR(64),
  subject VARCHAR(255),
  content MEDIUMTEXT,
  disabled TINYINT(1) NOT NULL DEFAULT 0,
  deleted TINYINT(1) NOT NULL DEFAULT 0,
  updated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_did_notification (client_id, did)
);

DELIMITER //

-- Replaces sql/20_cells.sql's stand-in: whether the client's DID (with or without its leading 1)
-- has notifications in use.
DROP FUNCTION IF EXISTS FUNC_Has_DId_Notifications //
CREATE FUNCTION FUNC_Has_DId_Notifications(ClientId INT UNSIGNED, DId VARCHAR(15)) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM did_notification n
                 WHERE n.client_id = ClientId AND RIGHT(n.did, 10) = RIGHT(DId, 10)
                   AND n.disabled = 0 AND n.deleted = 0);
END //

-- Gives the cell the consents asked for and ends their pending verification and any stop.
CREATE PROCEDURE PROC_Mark_Client_Cell_Verified(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15),
  IN Account TINYINT(1), IN Marketing TINYINT(1))
BEGIN
  UPDATE client_cell c
  SET c.is_account = CASE WHEN Account THEN 1 ELSE c.is_account END,
      c.is_marketed = CASE WHEN Marketing THEN 1 ELSE c.is_marketed END,
      c.accepted_account = CASE WHEN Account THEN NOW() ELSE c.accepted_account END,
      c.accepted_market = CASE WHEN Marketing THEN NOW() ELSE c.accepted_market END,
      c.pending_account_verify = CASE WHEN Account THEN 0 ELSE c.pending_account_verify END,
      c.pending_market_verify = CASE WHEN Marketing THEN 0 ELSE c.pending_market_verify END,
      c.stopped_account = CASE WHEN Account THEN NULL ELSE c.stopped_account END,
      c.stopped_market = CASE WHEN Marketing THEN NULL ELSE c.stopped_market END,
      c.updated = NOW()
  WHERE c.client_id = ClientId AND c.cell = Cell;
END //

-- The welcome of the keyword the cell texted last, if that keyword has one.
CREATE PROCEDURE PROC_Acquire_Custom_Welcome_Message(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  SELECT u.utilization_id, k.welcome_message, u.welcomed
  FROM client_keyword_utilization u
  JOIN client_keyword k ON k.keyword_id = u.keyword_id
  WHERE k.client_id = ClientId AND u.cell = Cell AND k.deleted = 0
    AND k.welcome_message IS NOT NULL AND k.welcome_message <> ''
  ORDER BY u.last_utilized DESC, u.utilization_id DESC
  LIMIT 1;
END //

CREATE PROCEDURE PROC_Mark_Keyword_Utilization_Welcomed(IN UtilizationId BIGINT UNSIGNED)
BEGIN
  UPDATE client_keyword_utilization u SET u.welcomed = 1, u.welcomed_when = NOW()
  WHERE u.utilization_id = UtilizationId;
END //

-- The client's keywords for the DID texted (a DID with or without its leading 1), and those for
-- any DID.
CREATE PROCEDURE PROC_Acquire_Client_Keywords(IN ClientId INT UNSIGNED, IN DId VARCHAR(13))
BEGIN
  SELECT k.keyword_id, k.keyword, k.account, k.market, k.reply, k.response_type, k.message,
         k.message_did, k.welcome_message
  FROM client_keyword k
  WHERE k.client_id = ClientId AND k.deleted = 0
    AND (k.did IS NULL OR RIGHT(k.did, 10) = RIGHT(DId, 10))
  ORDER BY k.did IS NULL, k.keyword_id;
END //

CREATE PROCEDURE PROC_Inc_Client_Keyword_Utilization(IN KeywordId BIGINT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  INSERT INTO client_keyword_utilization (keyword_id, cell) VALUES (KeywordId, Cell)
  ON DUPLICATE KEY UPDATE utilized = utilized + 1, last_utilized = NOW();
END //

-- The active users told of a keyword, with the channels they are told by.
CREATE PROCEDURE PROC_Acquire_Keyword_Notifys(IN KeywordId BIGINT UNSIGNED)
BEGIN
  SELECT u.user_id,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS "user",
         CASE WHEN n.by_email = 1 THEN u.email_address END AS email,
         CASE WHEN n.by_cell = 1 THEN u.cell END AS cell
  FROM client_keyword_notify n
  JOIN client_user u ON u.user_id = n.user_id
  WHERE n.keyword_id = KeywordId AND u.deactivated = 0 AND u.deleted = 0;
END //

-- Queues the cell's latest inbound text for every open device of its client's active users.
CREATE PROCEDURE PROC_Queue_Push_Notification(IN ClientCellId BIGINT UNSIGNED, IN DId VARCHAR(13))
BEGIN
  INSERT INTO push_notification (user_id, device_id, client_cell_id, did, sender, alert)
  SELECT d.user_id, d.device_id, c.client_cell_id, DId, c.cell,
         (SELECT m.message FROM client_cell_dispatch m
          WHERE m.client_id = c.client_id AND m.cell = c.cell AND m.inbound = 1
          ORDER BY m.dispatch_id DESC LIMIT 1)
  FROM client_cell c
  JOIN client_user u ON u.client_id = c.client_id AND u.deactivated = 0 AND u.deleted = 0
  JOIN user_device d ON d.user_id = u.user_id AND d.closed IS NULL
  WHERE c.client_cell_id = ClientCellId;
END //

-- The DID's notifications that are in use (a DID with or without its leading 1).
CREATE PROCEDURE PROC_Acquire_DId_Notifications(IN DId VARCHAR(13), IN ClientId INT UNSIGNED)
BEGIN
  SELECT n.notification_id, n.client_id, n.did, n.type, n.recipient, n.method, n.content_type,
         n.subject, n.content, n.disabled, n.deleted
  FROM did_notification n
  WHERE n.client_id = ClientId AND RIGHT(n.did, 10) = RIGHT(DId, 10) AND n.disabled = 0 AND n.deleted = 0
  ORDER BY n.notification_id;
END //

-- Writes a DID notification: a new one when NotificationId names none of the client's.
CREATE PROCEDURE PROC_Upsert_DId_Notification(IN NotificationId INT UNSIGNED, IN Clientid INT UNSIGNED,
  IN DID VARCHAR(13), IN Type VARCHAR(20), IN Recipient VARCHAR(512), IN Method VARCHAR(8),
  IN ContentType VARCHAR(64), IN Subject VARCHAR(255), IN Content MEDIUMTEXT, IN Disabled TINYINT(1))
BEGIN
  IF EXISTS (SELECT 1 FROM did_notification n WHERE n.notification_id = NotificationId AND n.client_id = Clientid) THEN
    UPDATE did_notification n
    SET n.did = DID, n.type = Type, n.recipient = Recipient, n.method = Method,
        n.content_type = ContentType, n.subject = Subject, n.content = Content,
        n.disabled = COALESCE(Disabled, 0), n.updated = NOW()
    WHERE n.notification_id = NotificationId;
  ELSE
    INSERT INTO did_notification (client_id, did, type, recipient, method, content_type, subject,
                                  content, disabled)
    VALUES (Clientid, DID, Type, Recipient, Method, ContentType, Subject, Content, COALESCE(Disabled, 0));
  END IF;
END //

DELIMITER ;
