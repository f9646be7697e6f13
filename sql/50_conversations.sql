-- Conversations: a cell's messages, the users' open conversation windows, recents, awaiting
-- replies, cell search hints, and reading and modifying one cell.
-- Cells are stored with the leading country digit (sql/20_cells.sql); the rows read here give a
-- US cell in the 10 digits the API takes (cell/{cell}, a cell modify request's cell).

-- A user's conversation window on a cell: where it is, its size and order, and whether it is open.
CREATE TABLE user_cell_session (
  session_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  user_id INT UNSIGNED NOT NULL,
  client_cell_id BIGINT UNSIGNED NOT NULL,
  x SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  y SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  w SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  h SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  `rank` SMALLINT UNSIGNED NOT NULL DEFAULT 0,
  visible TINYINT(1) NOT NULL DEFAULT 1,
  `window` DATETIME NULL,
  updated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  agent VARCHAR(512),
  opened DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  closed DATETIME NULL,
  UNIQUE KEY ux_user_cell_session (user_id, client_cell_id)
);

DELIMITER //

-- A stored cell as the API shows it: a US number without its leading 1.
CREATE FUNCTION FUNC_Api_Cell(Cell VARCHAR(15)) RETURNS VARCHAR(15) DETERMINISTIC
BEGIN
  RETURN IF(CHAR_LENGTH(Cell) = 11 AND LEFT(Cell, 1) = '1', SUBSTRING(Cell, 2), Cell);
END //

-- Who a message is shown from when none was recorded: the cell for a received text, the user
-- who sent it, or SYSTEM.
CREATE FUNCTION FUNC_Dispatch_Sender(DispatchId BIGINT UNSIGNED) RETURNS VARCHAR(100) READS SQL DATA
BEGIN
  DECLARE v VARCHAR(100);
  SELECT COALESCE(NULLIF(d.sender, ''),
                  IF(d.inbound = 1, COALESCE(NULLIF(c.label, ''), FUNC_Api_Cell(d.cell)),
                     COALESCE(NULLIF(TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))), ''), 'SYSTEM')))
    INTO v
  FROM client_cell_dispatch d
  LEFT JOIN client_cell c ON c.client_id = d.client_id AND c.cell = d.cell
  LEFT JOIN client_user u ON u.user_id = d.user_id
  WHERE d.dispatch_id = DispatchId;
  RETURN v;
END //

-- The latest Count messages of a cell, or the Count before (PastInquiry) or after a message;
-- oldest first.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Latest_Dispatches(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15),
  IN `Count` SMALLINT UNSIGNED, IN DispatchId BIGINT UNSIGNED, IN PastInquiry TINYINT(1))
BEGIN
  IF DispatchId IS NOT NULL AND COALESCE(PastInquiry, 0) = 0 THEN
    SELECT d.dispatch_id, d.occurred AS sent, d.inbound, FUNC_Dispatch_Sender(d.dispatch_id) AS sender,
           d.message, d.marketing, d.verification, d.keyword, d.comment, d.reminder, d.pay
    FROM client_cell_dispatch d
    WHERE d.client_id = ClientId AND d.cell = Cell AND d.dispatch_id > DispatchId
    ORDER BY d.dispatch_id
    LIMIT `Count`;
  ELSE
    SELECT l.* FROM (
      SELECT d.dispatch_id, d.occurred AS sent, d.inbound, FUNC_Dispatch_Sender(d.dispatch_id) AS sender,
             d.message, d.marketing, d.verification, d.keyword, d.comment, d.reminder, d.pay
      FROM client_cell_dispatch d
      WHERE d.client_id = ClientId AND d.cell = Cell AND (DispatchId IS NULL OR d.dispatch_id < DispatchId)
      ORDER BY d.dispatch_id DESC
      LIMIT `Count`) l
    ORDER BY l.dispatch_id;
  END IF;
END //

-- A cell's messages sent or received between From and To (UTC), oldest first.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Dispatches(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15),
  IN `From` DATETIME, IN `To` DATETIME)
BEGIN
  SELECT d.dispatch_id, d.occurred AS sent, d.inbound, FUNC_Dispatch_Sender(d.dispatch_id) AS sender,
         d.message, d.marketing, d.verification, d.keyword, d.comment, d.reminder, d.pay
  FROM client_cell_dispatch d
  WHERE d.client_id = ClientId AND d.cell = Cell AND d.occurred BETWEEN `From` AND `To`
  ORDER BY d.dispatch_id;
END //

-- The user's open conversation windows, with each cell's last message.
CREATE PROCEDURE PROC_Acquire_User_Cell_Sessions(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED)
BEGIN
  SELECT c.label, FUNC_Api_Cell(c.cell) AS cell, c.account_number, s.x, s.y, s.w, s.h, s.`rank`,
         s.visible, s.updated, s.`window`, c.is_account, c.is_marketed,
         (SELECT d.message FROM client_cell_dispatch d WHERE d.client_id = c.client_id AND d.cell = c.cell
          ORDER BY d.dispatch_id DESC LIMIT 1) AS message
  FROM user_cell_session s
  JOIN client_cell c ON c.client_cell_id = s.client_cell_id
  WHERE s.client_id = ClientId AND s.user_id = UserId AND s.closed IS NULL
  ORDER BY s.`rank`, s.opened;
END //

-- The cells the user most recently sent texts to.
CREATE PROCEDURE PROC_Acquire_User_Cell_Recents(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED)
BEGIN
  SELECT c.label, c.account_number, FUNC_Api_Cell(c.cell) AS cell
  FROM client_cell c
  JOIN (SELECT d.cell, MAX(d.dispatch_id) AS last_id FROM client_cell_dispatch d
        WHERE d.client_id = ClientId AND d.user_id = UserId AND d.inbound = 0
        GROUP BY d.cell) r ON r.cell = c.cell
  WHERE c.client_id = ClientId
  ORDER BY r.last_id DESC
  LIMIT 20;
END //

-- The client's cells awaiting a reply: the last text was sent to the cell after its last reply
-- and the cell was not cleared (the rule CellResponse gives "awaiting" by). With that text, how
-- many were sent since the cell's last reply, whether the cell opted in, and whether it is
-- assigned to the user (primary).
CREATE PROCEDURE PROC_Acquire_Client_Cell_Awaits(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_cell_await;
  CREATE TEMPORARY TABLE tmp_cell_await (verified TINYINT(1), `primary` TINYINT(1))
  SELECT c.label, c.account_number, FUNC_Api_Cell(c.cell) AS cell, d.message, d.occurred AS sent,
         (SELECT COUNT(*) FROM client_cell_dispatch i
          WHERE i.client_id = c.client_id AND i.cell = c.cell AND i.inbound = 0
            AND i.dispatch_id > COALESCE((SELECT MAX(o.dispatch_id) FROM client_cell_dispatch o
                                          WHERE o.client_id = c.client_id AND o.cell = c.cell AND o.inbound = 1), 0)) AS `count`,
         (c.is_account = 1 OR c.is_marketed = 1) AS verified,
         (UserId IS NOT NULL AND c.user_id <=> UserId) AS `primary`
  FROM client_cell c
  JOIN (SELECT x.cell, MAX(x.dispatch_id) AS last_id FROM client_cell_dispatch x
        WHERE x.client_id = ClientId GROUP BY x.cell) l ON l.cell = c.cell
  JOIN client_cell_dispatch d ON d.dispatch_id = l.last_id AND d.inbound = 0
  WHERE c.client_id = ClientId AND c.cleared = 0;
  SELECT t.label, t.account_number, t.cell, t.message, t.sent, t.`count`, t.verified, t.`primary`
  FROM tmp_cell_await t
  ORDER BY t.`primary` DESC, t.sent DESC;
  DROP TEMPORARY TABLE tmp_cell_await;
END //

-- Opens (or moves, sizes, shows) the user's window on a cell; what is not given is kept.
CREATE PROCEDURE PROC_Modify_User_Cell_Session(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED,
  IN Cell VARCHAR(15), IN X SMALLINT UNSIGNED, IN Y SMALLINT UNSIGNED, IN W SMALLINT UNSIGNED,
  IN H SMALLINT UNSIGNED, IN `Rank` SMALLINT UNSIGNED, IN Visible VARCHAR(5), IN `Window` DATETIME,
  IN Updated DATETIME, IN Agent VARCHAR(512))
BEGIN
  -- Visible arrives as the request's text ("true"/"false") or as a boolean.
  DECLARE shown TINYINT(1) DEFAULT IF(Visible IS NULL, NULL, Visible IN ('1', 'true'));
  DECLARE cellId BIGINT UNSIGNED;
  SELECT c.client_cell_id INTO cellId FROM client_cell c WHERE c.client_id = ClientId AND c.cell = Cell;
  IF cellId IS NOT NULL THEN
    IF EXISTS (SELECT 1 FROM user_cell_session s WHERE s.user_id = UserId AND s.client_cell_id = cellId) THEN
      UPDATE user_cell_session s
      SET s.x = COALESCE(X, s.x), s.y = COALESCE(Y, s.y), s.w = COALESCE(W, s.w), s.h = COALESCE(H, s.h),
          s.`rank` = COALESCE(`Rank`, s.`rank`), s.visible = COALESCE(shown, s.visible),
          s.`window` = COALESCE(`Window`, s.`window`), s.updated = COALESCE(Updated, CURRENT_TIMESTAMP),
          s.agent = COALESCE(Agent, s.agent),
          s.opened = IF(s.closed IS NULL, s.opened, CURRENT_TIMESTAMP), s.closed = NULL
      WHERE s.user_id = UserId AND s.client_cell_id = cellId;
    ELSE
      INSERT INTO user_cell_session (client_id, user_id, client_cell_id, x, y, w, h, `rank`, visible, `window`, updated, agent)
      VALUES (ClientId, UserId, cellId, COALESCE(X, 0), COALESCE(Y, 0), COALESCE(W, 0), COALESCE(H, 0),
              COALESCE(`Rank`, 0), COALESCE(shown, 1), `Window`, COALESCE(Updated, CURRENT_TIMESTAMP), Agent);
    END IF;
  END IF;
END //

CREATE PROCEDURE PROC_Mark_User_Cell_Session_Closed(IN ClientId INT UNSIGNED, IN UserId INT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  UPDATE user_cell_session s
  JOIN client_cell c ON c.client_cell_id = s.client_cell_id
  SET s.closed = CURRENT_TIMESTAMP
  WHERE s.user_id = UserId AND c.client_id = ClientId AND c.cell = Cell AND s.closed IS NULL;
END //

-- Cells matching part of a number and part of a label or account number; at most 20.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Hints(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15), IN Label VARCHAR(255))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_cell_hint;
  CREATE TEMPORARY TABLE tmp_cell_hint (accepted TINYINT(1))
  SELECT c.label, FUNC_Api_Cell(c.cell) AS cell, c.account_number, (c.is_account = 1 OR c.is_marketed = 1) AS accepted
  FROM client_cell c
  WHERE c.client_id = ClientId
    AND (Cell IS NULL OR c.cell LIKE CONCAT('%', Cell, '%'))
    AND (Label IS NULL OR c.label LIKE CONCAT('%', Label, '%') OR c.account_number LIKE CONCAT('%', Label, '%'))
  ORDER BY c.label
  LIMIT 20;
  SELECT t.label, t.cell, t.account_number, t.accepted FROM tmp_cell_hint t;
  DROP TEMPORARY TABLE tmp_cell_hint;
END //

-- One cell as a modify request starts from: its assigned employee, tags and variables.
CREATE PROCEDURE PROC_Acquire_Client_Cell(IN ClientCellId BIGINT UNSIGNED)
BEGIN
  SELECT c.label, FUNC_Api_Cell(c.cell) AS cell, c.language, c.account_number, c.dob, c.cleared, c.user_id,
         (SELECT u.email_address FROM client_user u WHERE u.user_id = c.user_id) AS employees,
         (SELECT GROUP_CONCAT(t.tag ORDER BY t.tag SEPARATOR ',') FROM client_cell_tag_link k
          JOIN client_cell_tag t ON t.tag_id = k.tag_id WHERE k.client_cell_id = c.client_cell_id) AS tags,
         c.variables
  FROM client_cell c
  WHERE c.client_cell_id = ClientCellId;
END //

-- Writes a modified cell; the number itself is not changed here.
CREATE PROCEDURE PROC_Modify_Client_Cell(IN ClientCellId BIGINT UNSIGNED, IN ClientId INT UNSIGNED,
  IN Cell VARCHAR(15), IN Label VARCHAR(29), IN Language VARCHAR(5), IN AccountNumber VARCHAR(29),
  IN DateOfBirth DATETIME, IN UserId INT UNSIGNED, IN UnpackedUserId INT UNSIGNED,
  IN ViralUserUpdate TINYINT(1), IN Cleared TINYINT(1), IN Variables TEXT)
BEGIN
  UPDATE client_cell c
  SET c.label = Label, c.language = COALESCE(NULLIF(Language, ''), c.language), c.account_number = AccountNumber,
      c.dob = DateOfBirth, c.user_id = UserId, c.cleared = COALESCE(Cleared, 0), c.variables = Variables,
      c.updated = CURRENT_TIMESTAMP
  WHERE c.client_cell_id = ClientCellId AND c.client_id = ClientId;
END //

DELIMITER ;
