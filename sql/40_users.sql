-- A client's users (search, read, write, discard) and the users' devices (sign in and out).
-- The tables client_user and user_device are in 10_clients.sql. A discarded user keeps its row,
-- marked deleted. Passwords arrive already hashed (Utilities.GenerateHash of key and client id).

DELIMITER //

-- A date as the service sends it: its culture's text of a DateTime ("12/13/2025 00:00:00",
-- "12/13/2025 12:00:00 AM") or ISO ("2025-12-13"); empty or unreadable text gives NULL.
CREATE FUNCTION FUNC_User_Date(Text VARCHAR(40)) RETURNS DATETIME DETERMINISTIC
BEGIN
  IF Text IS NULL OR Text = '' THEN RETURN NULL; END IF;
  RETURN COALESCE(STR_TO_DATE(Text, '%m/%d/%Y %h:%i:%s %p'), STR_TO_DATE(Text, '%m/%d/%Y %H:%i:%s'),
                  CAST(Text AS DATETIME));
END //

-- "True"/"true"/"1" as a flag; NULL stays NULL.
CREATE FUNCTION FUNC_User_Flag(Text VARCHAR(8)) RETURNS TINYINT(1) DETERMINISTIC
BEGIN
  RETURN CASE WHEN Text IS NULL OR Text = '' THEN NULL WHEN LOWER(Text) IN ('true', '1') THEN 1 ELSE 0 END;
END //

-- The client's users whose names, login or email address begin with the filters given (a NULL
-- filter matches all); user_name matches anywhere in "first last".
CREATE PROCEDURE PROC_Acquire_User_Hints(IN ClientId INT UNSIGNED, IN FirstName VARCHAR(19),
  IN LastName VARCHAR(27), IN UserName VARCHAR(47), IN Login VARCHAR(17), IN EmailAddress VARCHAR(67))
BEGIN
  SELECT u.user_id, u.first_name, u.last_name,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS user_name,
         u.email_address, u.cell, u.login, c.dba_name AS client_name,
         (SELECT COUNT(DISTINCT d.cell) FROM client_cell_dispatch d WHERE d.user_id = u.user_id) AS conversations
  FROM client_user u
  JOIN client c ON c.client_id = u.client_id
  WHERE u.client_id = ClientId AND u.deleted = 0
    AND (FirstName IS NULL OR u.first_name LIKE CONCAT(FirstName, '%'))
    AND (LastName IS NULL OR u.last_name LIKE CONCAT(LastName, '%'))
    AND (UserName IS NULL OR CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, '')) LIKE CONCAT('%', UserName, '%'))
    AND (Login IS NULL OR u.login LIKE CONCAT(Login, '%'))
    AND (EmailAddress IS NULL OR u.email_address LIKE CONCAT(EmailAddress, '%'))
  ORDER BY u.last_name, u.first_name, u.user_id;
END //

-- A user not discarded, as UserModifyRequest reads it.
CREATE PROCEDURE PROC_Acquire_User(IN UserId INT UNSIGNED)
BEGIN
  SELECT u.client_id, u.vendor_id, u.first_name, u.last_name, u.login, u.email_address, u.cell,
         u.expiry_date, u.does_not_expire, u.deactivated
  FROM client_user u
  WHERE u.user_id = UserId AND u.deleted = 0;
END //

-- Writes the merged user; a NULL Gatekey keeps the password, a NULL Cell clears the cell.
CREATE PROCEDURE PROC_Modify_User(IN UserId INT UNSIGNED, IN ClientId INT UNSIGNED, IN VendorId INT UNSIGNED,
  IN FirstName VARCHAR(19), IN LastName VARCHAR(27), IN Login VARCHAR(17), IN Gatekey VARCHAR(64),
  IN Cell VARCHAR(15), IN EmailAddress VARCHAR(67), IN ExpiryDate VARCHAR(40), IN DoesNotExpire VARCHAR(8),
  IN Deactivated VARCHAR(8))
BEGIN
  UPDATE client_user u
  SET client_id = ClientId, vendor_id = NULLIF(VendorId, 0), first_name = FirstName, last_name = LastName,
      login = Login, gatekey = COALESCE(Gatekey, u.gatekey),
      gatekey_was_reset = CASE WHEN Gatekey IS NULL THEN gatekey_was_reset ELSE 0 END,
      cell = Cell, email_address = EmailAddress, expiry_date = FUNC_User_Date(ExpiryDate),
      does_not_expire = COALESCE(FUNC_User_Flag(DoesNotExpire), does_not_expire),
      deactivated = COALESCE(FUNC_User_Flag(Deactivated), u.deactivated)
  WHERE user_id = UserId;
END //

-- Adds a user; answers the new user_id.
CREATE PROCEDURE PROC_Insert_User(IN ClientId INT UNSIGNED, IN VendorId INT UNSIGNED, IN Token VARCHAR(64),
  IN FirstName VARCHAR(19), IN LastName VARCHAR(27), IN Login VARCHAR(17), IN Gatekey VARCHAR(64),
  IN EmailAddress VARCHAR(67), IN Cell VARCHAR(15), IN ExpiryDate VARCHAR(40), IN DoesNotExpire VARCHAR(8),
  IN Deactivated VARCHAR(8))
BEGIN
  INSERT INTO client_user (client_id, vendor_id, token, first_name, last_name, login, gatekey, email_address,
                           cell, expiry_date, does_not_expire, deactivated)
  VALUES (ClientId, NULLIF(VendorId, 0), Token, FirstName, LastName, Login, Gatekey, EmailAddress, Cell,
          FUNC_User_Date(ExpiryDate), COALESCE(FUNC_User_Flag(DoesNotExpire), 1), COALESCE(FUNC_User_Flag(Deactivated), 0));
  SELECT LAST_INSERT_ID() AS user_id;
END //

-- Marks the user discarded and closes its devices.
CREATE PROCEDURE PROC_Discard_User(IN UserId INT UNSIGNED)
BEGIN
  UPDATE client_user SET deleted = 1 WHERE user_id = UserId;
  UPDATE user_device SET closed = NOW() WHERE user_id = UserId AND closed IS NULL;
END //

-- Whether the client has this user, not discarded.
CREATE FUNCTION FUNC_Does_User_Exist(UserId INT UNSIGNED, ClientId INT UNSIGNED) RETURNS TINYINT(1) DETERMINISTIC
BEGIN
  RETURN EXISTS (SELECT 1 FROM client_user u WHERE u.user_id = UserId AND u.client_id = ClientId AND u.deleted = 0);
END //

-- Whether no other user (of any client: signing in finds a user by login alone) has the login.
CREATE FUNCTION FUNC_Is_Login_Unique(UserId INT UNSIGNED, AccessName VARCHAR(17)) RETURNS TINYINT(1) DETERMINISTIC
BEGIN
  RETURN NOT EXISTS (SELECT 1 FROM client_user u
                     WHERE u.login = AccessName AND u.user_id <> COALESCE(UserId, 0) AND u.deleted = 0);
END //

-- The user signing in by login, within the client when one is given; the password is read by the
-- caller (column gatekey), not checked here.
CREATE PROCEDURE PROC_Access_Attempt(IN AccessName VARCHAR(17), IN ClientId INT UNSIGNED)
BEGIN
  SELECT u.user_id, u.client_id, c.client_token, u.token, u.gatekey, u.gatekey_was_reset
  FROM client_user u
  JOIN client c ON c.client_id = u.client_id
  WHERE u.login = AccessName AND (ClientId IS NULL OR u.client_id = ClientId) AND u.deleted = 0
  ORDER BY u.user_id
  LIMIT 1;
END //

-- Opens (or reopens) the user's device with this token.
CREATE PROCEDURE PROC_Open_user_Device(IN UserId INT UNSIGNED, IN Token VARCHAR(255), IN Provider VARCHAR(32),
  IN Agent VARCHAR(512), IN OS VARCHAR(64), IN Device VARCHAR(64))
BEGIN
  IF EXISTS (SELECT 1 FROM user_device d WHERE d.user_id = UserId AND d.token = Token) THEN
    UPDATE user_device d
    SET d.provider = Provider, d.agent = Agent, d.os = OS, d.device = Device, d.opened = NOW(), d.closed = NULL
    WHERE d.user_id = UserId AND d.token = Token;
  ELSE
    INSERT INTO user_device (user_id, token, provider, agent, os, device)
    VALUES (UserId, Token, Provider, Agent, OS, Device);
  END IF;
END //

-- Whether the user ever opened a device with this token (open or closed).
CREATE FUNCTION FUNC_Does_User_Device_Exist(UserId INT UNSIGNED, Token VARCHAR(255)) RETURNS TINYINT(1) DETERMINISTIC
BEGIN
  RETURN EXISTS (SELECT 1 FROM user_device d WHERE d.user_id = UserId AND d.token = Token);
END //

-- Closes the user's device; answers whether it was already closed (TokenDiscardResponse: 409).
CREATE PROCEDURE PROC_Close_user_Device(IN UserId INT UNSIGNED, IN Token VARCHAR(255))
BEGIN
  DECLARE already_closed TINYINT(1);
  UPDATE user_device d SET d.closed = NOW() WHERE d.user_id = UserId AND d.token = Token AND d.closed IS NULL;
  SET already_closed = ROW_COUNT() = 0;
  SELECT already_closed;
END //

DELIMITER ;
