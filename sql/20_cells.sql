-- Cells (a client's contacts), their tags, every text sent to or received from them, and the
-- numbers the SMS provider confirmed as wireless.
-- Cell numbers are stored with the leading country digit: 11 digits for a US number.
CREATE TABLE client_cell (
  client_cell_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  cell VARCHAR(15) NOT NULL,
  label VARCHAR(29),
  language VARCHAR(5) NOT NULL DEFAULT 'en',
  account_number VARCHAR(29),
  dob DATE NULL,
  variables TEXT,
  user_id INT UNSIGNED NULL,              -- the employee the cell is assigned to
  dispatched_by INT UNSIGNED NULL,        -- the user who first asked the cell to opt in
  verify_with VARCHAR(255),               -- the replies that count as consent, '|' separated
  queue_id VARCHAR(40) NULL,              -- the upload that brought the cell, if any
  is_account TINYINT(1) NOT NULL DEFAULT 0,   -- consented to account messages
  is_marketed TINYINT(1) NOT NULL DEFAULT 0,  -- consented to promotional messages
  pending_account_verify TINYINT(1) NOT NULL DEFAULT 0,
  pending_market_verify TINYINT(1) NOT NULL DEFAULT 0,
  accepted_account DATETIME NULL,         -- when account consent was given
  accepted_market DATETIME NULL,          -- when promotional consent was given
  with_prior_consent TINYINT(1) NOT NULL DEFAULT 0,
  stopped_account DATETIME NULL,          -- when account messages were stopped
  stopped_market DATETIME NULL,           -- when promotional messages were stopped
  marketed_when DATETIME NULL,            -- when the last promotional text went out
  cleared TINYINT(1) NOT NULL DEFAULT 0,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY ux_client_cell (client_id, cell)
);

-- Every text sent to or received from a cell, one row per message part.
CREATE TABLE client_cell_dispatch (
  dispatch_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  client_cell_id BIGINT UNSIGNED NULL,
  user_id INT UNSIGNED NULL,
  did VARCHAR(11),
  cell VARCHAR(15) NOT NULL,
  message VARCHAR(512),
  sender VARCHAR(100),
  inbound TINYINT(1) NOT NULL DEFAULT 0,
  verification TINYINT(1) NOT NULL DEFAULT 0,
  account TINYINT(1) NOT NULL DEFAULT 0,
  marketing TINYINT(1) NOT NULL DEFAULT 0,
  keyword TINYINT(1) NOT NULL DEFAULT 0,
  comment TINYINT(1) NOT NULL DEFAULT 0,
  reminder_id BIGINT UNSIGNED NULL,
  reminder TINYINT(1) NOT NULL DEFAULT 0,
  pay TINYINT(1) NOT NULL DEFAULT 0,
  pay_option TINYINT(1) NOT NULL DEFAULT 0,
  subscribe TINYINT(1) NOT NULL DEFAULT 0,
  help TINYINT(1) NOT NULL DEFAULT 0,
  stop TINYINT(1) NOT NULL DEFAULT 0,
  queue_id VARCHAR(40) NULL,
  occurred DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_dispatch_cell (client_id, cell, occurred)
);

-- A client's cell tags, and which cells carry them.
CREATE TABLE client_cell_tag (
  tag_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  tag VARCHAR(41) NOT NULL,
  UNIQUE KEY ux_client_cell_tag (client_id, tag)
);

CREATE TABLE client_cell_tag_link (
  client_cell_id BIGINT UNSIGNED NOT NULL,
  tag_id INT UNSIGNED NOT NULL,
  PRIMARY KEY (client_cell_id, tag_id)
);

-- Numbers the SMS provider answered as wireless, with what it told of them.
CREATE TABLE cell_confirmation (
  cell VARCHAR(15) PRIMARY KEY,
  carrier VARCHAR(100),
  city VARCHAR(100),
  state VARCHAR(30),
  confirmed DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

-- What other parts of the schema tell about a cell or a DID. These answer FALSE here; the files
-- that add stored accounts, pay codes and DID notifications replace them (DROP FUNCTION, then
-- CREATE FUNCTION with the same signature).
CREATE FUNCTION FUNC_Has_Cell_Account(ClientCellId BIGINT UNSIGNED) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN FALSE;
END //

CREATE FUNCTION FUNC_Has_Cell_Pay_Pending(ClientCellId BIGINT UNSIGNED) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN FALSE;
END //

CREATE FUNCTION FUNC_Has_DId_Notifications(ClientId INT UNSIGNED, DId VARCHAR(15)) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN FALSE;
END //

-- A cell number as stored: a ten digit number gets the leading 1.
CREATE FUNCTION FUNC_Stored_Cell(Cell VARCHAR(15)) RETURNS VARCHAR(15)
  DETERMINISTIC
BEGIN
  RETURN IF(CHAR_LENGTH(Cell) = 10, CONCAT('1', Cell), Cell);
END //

-- 'True' when the provider once answered the number as wireless.
CREATE FUNCTION FUNC_Is_Cell_Confirmed(Cell VARCHAR(15)) RETURNS VARCHAR(5)
  READS SQL DATA
BEGIN
  RETURN IF(EXISTS (SELECT 1 FROM cell_confirmation c WHERE c.cell = FUNC_Stored_Cell(Cell)), 'True', 'False');
END //

CREATE PROCEDURE PROC_Mark_Cell_Confirmed(IN Cell VARCHAR(15), IN Carrier VARCHAR(100), IN City VARCHAR(100),
  IN State VARCHAR(30))
BEGIN
  INSERT INTO cell_confirmation (cell, carrier, city, state) VALUES (FUNC_Stored_Cell(Cell), Carrier, City, State)
  ON DUPLICATE KEY UPDATE carrier = VALUES(carrier), city = VALUES(city), state = VALUES(state), confirmed = NOW();
END //

-- Adds the cell to the client, or updates the given details of a known one, and asks for the
-- consents named: with prior consent they are given at once, otherwise they wait for the cell's
-- reply (pending). Answers the cell's consents as they were before this call.
CREATE PROCEDURE PROC_Init_Client_Cell(IN ClientId INT UNSIGNED, IN DispatchedBy INT UNSIGNED, IN Cell VARCHAR(15),
  IN Label VARCHAR(29), IN Language VARCHAR(5), IN AccountNo VARCHAR(29), IN DateOfBirth DATETIME,
  IN Variables TEXT, IN UserId INT UNSIGNED, IN VerifyWith VARCHAR(255), IN IsAccount TINYINT(1),
  IN IsMarketing TINYINT(1), IN WithPriorConsent TINYINT(1), IN QueueId VARCHAR(40))
BEGIN
  DECLARE id BIGINT UNSIGNED DEFAULT NULL;
  DECLARE found, was_account, was_marketed, stopped TINYINT(1) DEFAULT FALSE;
  DECLARE acct, mkt, consent TINYINT(1);
  SET Cell = FUNC_Stored_Cell(Cell);
  SET acct = COALESCE(IsAccount, FALSE), mkt = COALESCE(IsMarketing, FALSE), consent = COALESCE(WithPriorConsent, FALSE);
  SELECT c.client_cell_id, c.is_account, c.is_marketed,
         (c.is_account = 0 AND c.is_marketed = 0 AND (c.stopped_account IS NOT NULL OR c.stopped_market IS NOT NULL))
    INTO id, was_account, was_marketed, stopped
  FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
  IF id IS NULL THEN
    INSERT INTO client_cell (client_id, cell, label, language, account_number, dob, variables, user_id, dispatched_by,
                             verify_with, queue_id, with_prior_consent)
    VALUES (ClientId, Cell, Label, COALESCE(Language, 'en'), AccountNo, DateOfBirth, Variables, NULLIF(UserId, 0),
            NULLIF(DispatchedBy, 0), VerifyWith, QueueId, consent);
    SET id = LAST_INSERT_ID();
  ELSE
    SET found = TRUE;
    UPDATE client_cell c SET c.label = COALESCE(Label, c.label), c.language = COALESCE(Language, c.language),
      c.account_number = COALESCE(AccountNo, c.account_number), c.dob = COALESCE(DateOfBirth, c.dob),
      c.variables = COALESCE(Variables, c.variables), c.user_id = COALESCE(NULLIF(UserId, 0), c.user_id),
      c.verify_with = COALESCE(VerifyWith, c.verify_with), c.queue_id = COALESCE(QueueId, c.queue_id),
      c.cleared = 0, c.updated = NOW()
    WHERE c.client_cell_id = id;
  END IF;
  IF consent THEN
    UPDATE client_cell c SET c.with_prior_consent = TRUE,
      c.accepted_account = IF(acct AND c.is_account = 0, NOW(), c.accepted_account),
      c.is_account = c.is_account OR acct, c.pending_account_verify = c.pending_account_verify AND NOT acct,
      c.stopped_account = IF(acct, NULL, c.stopped_account),
      c.accepted_market = IF(mkt AND c.is_marketed = 0, NOW(), c.accepted_market),
      c.is_marketed = c.is_marketed OR mkt, c.pending_market_verify = c.pending_market_verify AND NOT mkt,
      c.stopped_market = IF(mkt, NULL, c.stopped_market)
    WHERE c.client_cell_id = id;
  ELSE
    UPDATE client_cell c SET
      c.pending_account_verify = c.pending_account_verify OR (acct AND c.is_account = 0),
      c.pending_market_verify = c.pending_market_verify OR (mkt AND c.is_marketed = 0)
    WHERE c.client_cell_id = id;
  END IF;
  SELECT id AS client_cell_id, found, was_account AS is_account, was_marketed AS is_marketed,
         c.pending_account_verify, c.pending_market_verify, stopped
  FROM client_cell c WHERE c.client_cell_id = id;
END //

-- A client's cell, with what the other tables tell of it.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Meta_Data(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  DECLARE id BIGINT UNSIGNED DEFAULT NULL;
  DECLARE recently, has_account, pay_pending, stopped TINYINT(1) DEFAULT FALSE;
  SET Cell = FUNC_Stored_Cell(Cell);
  SELECT c.client_cell_id, (c.marketed_when IS NOT NULL AND c.marketed_when > NOW() - INTERVAL 1 DAY),
         (c.is_account = 0 AND c.is_marketed = 0 AND (c.stopped_account IS NOT NULL OR c.stopped_market IS NOT NULL))
    INTO id, recently, stopped
  FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
  IF id IS NOT NULL THEN
    SET has_account = FUNC_Has_Cell_Account(id), pay_pending = FUNC_Has_Cell_Pay_Pending(id);
  END IF;
  SELECT c.client_cell_id, c.cell, c.label, c.language, c.account_number, c.dob, c.variables, c.user_id,
         c.verify_with, c.is_account, c.is_marketed, c.pending_account_verify, c.pending_market_verify,
         c.accepted_account, c.accepted_market, c.marketed_when, recently AS recently_marketed, c.cleared,
         stopped, has_account AS "account?", pay_pending AS "pay?", k.carrier,
         cl.ivr_phone AS ivr, cl.payment_url AS web,
         (SELECT u.email_address FROM client_user u WHERE u.user_id = c.user_id) AS employees,
         (SELECT GROUP_CONCAT(t.tag ORDER BY t.tag SEPARATOR ',') FROM client_cell_tag_link l
            JOIN client_cell_tag t ON t.tag_id = l.tag_id WHERE l.client_cell_id = c.client_cell_id) AS tags,
         (SELECT MAX(d.occurred) FROM client_cell_dispatch d
            WHERE d.client_id = c.client_id AND d.cell = c.cell AND d.inbound = 0) AS sent,
         (SELECT MAX(d.occurred) FROM client_cell_dispatch d
            WHERE d.client_id = c.client_id AND d.cell = c.cell AND d.inbound = 1) AS received
  FROM client_cell c
  JOIN client cl ON cl.client_id = c.client_id
  LEFT JOIN cell_confirmation k ON k.cell = c.cell
  WHERE c.client_cell_id = id;
END //

-- A cell's label and whether it consented to any messages from the client; no row when unknown.
CREATE PROCEDURE PROC_Is_Cell_Verified(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  DECLARE verified TINYINT(1) DEFAULT FALSE;
  SET Cell = FUNC_Stored_Cell(Cell);
  SELECT (c.is_account = 1 OR c.is_marketed = 1) INTO verified
  FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
  SELECT c.label, verified FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
END //

-- A DID of the client (stored with or without the leading 1); no row when it is not the client's.
CREATE PROCEDURE PROC_Acquire_DId_Meta_Data(IN ClientId INT UNSIGNED, IN DId VARCHAR(15))
BEGIN
  DECLARE has_notifications TINYINT(1) DEFAULT FALSE;
  SET has_notifications = FUNC_Has_DId_Notifications(ClientId, DId);
  SELECT d.did_id, d.did, d.is_default, has_notifications
  FROM client_did d
  WHERE d.client_id = ClientId AND (d.did = DId OR CONCAT('1', d.did) = DId)
  LIMIT 1;
END //

-- The number to send from: the client's DID the cell last texted with, else the client's default
-- DID, else its first.
CREATE PROCEDURE PROC_Acquire_Dispatch_DId(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED,
  IN ClientCellId BIGINT UNSIGNED)
BEGIN
  SELECT d.did
  FROM client_did d
  LEFT JOIN (SELECT x.did, MAX(x.dispatch_id) AS last_id FROM client_cell_dispatch x
             WHERE x.client_id = ClientId AND x.client_cell_id = ClientCellId AND ClientCellId > 0
             GROUP BY x.did) u ON u.did = d.did OR u.did = CONCAT('1', d.did)
  WHERE d.client_id = ClientId
  ORDER BY u.last_id IS NULL, u.last_id DESC, d.is_default DESC, d.did_id
  LIMIT 1;
END //

-- One part of a text sent to or received from a cell.
CREATE PROCEDURE PROC_Record_Client_Cell_Dispatch(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED,
  IN DId VARCHAR(15), IN Cell VARCHAR(15), IN Message VARCHAR(512), IN Sender VARCHAR(100), IN Inbound VARCHAR(5),
  IN Verification TINYINT(1), IN Account TINYINT(1), IN Marketing TINYINT(1), IN Keyword TINYINT(1),
  IN Comment TINYINT(1), IN ReminderId BIGINT UNSIGNED, IN Reminder TINYINT(1), IN Pay TINYINT(1),
  IN PayOption TINYINT(1), IN Subscribe TINYINT(1), IN Help TINYINT(1), IN Stop TINYINT(1), IN QueueId VARCHAR(40))
BEGIN
  DECLARE id BIGINT UNSIGNED DEFAULT NULL;
  DECLARE incoming TINYINT(1);
  SET Cell = FUNC_Stored_Cell(Cell);
  SET incoming = LOWER(COALESCE(Inbound, '')) IN ('1', 'true');
  SELECT c.client_cell_id INTO id FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
  INSERT INTO client_cell_dispatch (client_id, client_cell_id, user_id, did, cell, message, sender, inbound,
    verification, account, marketing, keyword, comment, reminder_id, reminder, pay, pay_option, subscribe, help,
    stop, queue_id)
  VALUES (ClientId, id, NULLIF(UserId, 0), DId, Cell, Message, Sender, incoming, COALESCE(Verification, 0),
    COALESCE(Account, 0), COALESCE(Marketing, 0), COALESCE(Keyword, 0), COALESCE(Comment, 0), ReminderId,
    COALESCE(Reminder, 0), COALESCE(Pay, 0), COALESCE(PayOption, 0), COALESCE(Subscribe, 0), COALESCE(Help, 0),
    COALESCE(Stop, 0), QueueId);
  IF id IS NOT NULL THEN
    UPDATE client_cell c SET c.marketed_when = IF(incoming = 0 AND Marketing, NOW(), c.marketed_when),
      c.cleared = IF(incoming, 0, c.cleared), c.updated = NOW()
    WHERE c.client_cell_id = id;
  END IF;
END //

-- Withdraws the cell's consent to account and/or promotional messages.
CREATE PROCEDURE PROC_Mark_Client_Cell_Stopped(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15),
  IN Marketing TINYINT(1), IN Account TINYINT(1))
BEGIN
  SET Cell = FUNC_Stored_Cell(Cell);
  UPDATE client_cell c SET
    c.is_account = IF(Account, 0, c.is_account), c.pending_account_verify = IF(Account, 0, c.pending_account_verify),
    c.stopped_account = IF(Account, NOW(), c.stopped_account),
    c.is_marketed = IF(Marketing, 0, c.is_marketed), c.pending_market_verify = IF(Marketing, 0, c.pending_market_verify),
    c.stopped_market = IF(Marketing, NOW(), c.stopped_market),
    c.updated = NOW()
  WHERE c.client_id = ClientId AND c.cell = Cell;
END //

-- Gives the cell the client's tag, adding the tag to the client when new.
CREATE PROCEDURE PROC_Upsert_Client_Cell_Tag(IN ClientId INT UNSIGNED, IN ClientCellId BIGINT UNSIGNED, IN Tag VARCHAR(41))
BEGIN
  DECLARE id INT UNSIGNED DEFAULT NULL;
  IF Tag IS NOT NULL AND Tag <> '' THEN
    INSERT IGNORE INTO client_cell_tag (client_id, tag) VALUES (ClientId, Tag);
    SELECT t.tag_id INTO id FROM client_cell_tag t WHERE t.client_id = ClientId AND t.tag = Tag;
    INSERT IGNORE INTO client_cell_tag_link (client_cell_id, tag_id)
    SELECT c.client_cell_id, id FROM client_cell c WHERE c.client_cell_id = ClientCellId AND c.client_id = ClientId;
  END IF;
END //

CREATE PROCEDURE PROC_Clear_Client_Cell_Tags(IN ClientId INT UNSIGNED, IN ClientCellId BIGINT UNSIGNED)
BEGIN
  DELETE l FROM client_cell_tag_link l JOIN client_cell c ON c.client_cell_id = l.client_cell_id
  WHERE l.client_cell_id = ClientCellId AND c.client_id = ClientId;
END //

CREATE PROCEDURE PROC_Upsert_Client_Variable(IN ClientId INT UNSIGNED, IN Name VARCHAR(37), IN Example VARCHAR(255))
BEGIN
  INSERT INTO client_variable (client_id, name, example) VALUES (ClientId, Name, Example)
  ON DUPLICATE KEY UPDATE example = VALUES(example);
END //

-- The client's active users by email (the employees a cell can be given to).
CREATE PROCEDURE PROC_View_Client_User_Collection(IN ClientId INT UNSIGNED)
BEGIN
  SELECT u.email_address AS email, MIN(u.user_id) AS value
  FROM client_user u
  WHERE u.client_id = ClientId AND u.deleted = 0 AND u.deactivated = 0
    AND u.email_address IS NOT NULL AND u.email_address <> ''
  GROUP BY u.email_address;
END //

DELIMITER ;
