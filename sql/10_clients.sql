-- Clients (merchants), their users, the users' devices, DIDs and client variables.
-- Clients, users and DIDs are entered by the merchant administration, another program.
CREATE TABLE client (
  client_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_token VARCHAR(64) NOT NULL UNIQUE,
  dba_name VARCHAR(100) NOT NULL,
  phone VARCHAR(20),
  ivr_phone VARCHAR(20),
  payment_url VARCHAR(255),
  sms_api_key VARCHAR(64),
  sms_enabled TINYINT(1) NOT NULL DEFAULT 1,
  enable_upload_opt_in_consent TINYINT(1) NOT NULL DEFAULT 0,
  legacy_api TINYINT(1) NOT NULL DEFAULT 0,
  demonstrative TINYINT(1) NOT NULL DEFAULT 0,
  deactivated TINYINT(1) NOT NULL DEFAULT 0,
  deleted TINYINT(1) NOT NULL DEFAULT 0,
  time_zone_offset INT NOT NULL DEFAULT 0
);

CREATE TABLE client_user (
  user_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  vendor_id INT UNSIGNED NULL,
  token VARCHAR(64) NOT NULL UNIQUE,
  first_name VARCHAR(19),
  last_name VARCHAR(27),
  login VARCHAR(17) NOT NULL,
  gatekey VARCHAR(64),
  gatekey_was_reset TINYINT(1) NOT NULL DEFAULT 0,
  email_address VARCHAR(67),
  cell VARCHAR(15),
  expiry_date DATETIME NULL,
  does_not_expire TINYINT(1) NOT NULL DEFAULT 1,
  administrative TINYINT(1) NOT NULL DEFAULT 0,
  deactivated TINYINT(1) NOT NULL DEFAULT 0,
  deleted TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE user_device (
  device_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  user_id INT UNSIGNED NOT NULL,
  token VARCHAR(255) NOT NULL,
  provider VARCHAR(32),
  agent VARCHAR(512),
  os VARCHAR(64),
  device VARCHAR(64),
  opened DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  closed DATETIME NULL
);

CREATE TABLE client_did (
  did_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NOT NULL,
  did VARCHAR(11) NOT NULL UNIQUE,
  is_default TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE client_variable (
  client_id INT UNSIGNED NOT NULL,
  name VARCHAR(37) NOT NULL,
  example VARCHAR(255),
  PRIMARY KEY (client_id, name)
);

DELIMITER //

-- A client by its API token, or by its id when no token is given.
CREATE PROCEDURE PROC_Acquire_Client_Meta_Data(IN ClientId INT UNSIGNED, IN Token VARCHAR(64))
BEGIN
  SELECT c.client_id, c.dba_name, c.phone, c.ivr_phone, c.payment_url, c.sms_api_key, c.sms_enabled,
         c.enable_upload_opt_in_consent, c.legacy_api, c.demonstrative, c.deactivated, c.deleted,
         c.time_zone_offset,
         EXISTS (SELECT 1 FROM user_device d JOIN client_user u ON u.user_id = d.user_id
                 WHERE u.client_id = c.client_id AND d.closed IS NULL) AS devices_exist
  FROM client c
  WHERE (Token IS NOT NULL AND Token <> '' AND c.client_token = Token)
     OR ((Token IS NULL OR Token = '') AND c.client_id = ClientId);
END //

-- A user by its API token, or by its id when no token is given.
CREATE PROCEDURE PROC_Acquire_User_Meta_Data(IN UserId INT UNSIGNED, IN Token VARCHAR(64))
BEGIN
  SELECT u.user_id, u.client_id, u.vendor_id, u.first_name, u.last_name,
         TRIM(CONCAT(COALESCE(u.first_name, ''), ' ', COALESCE(u.last_name, ''))) AS user_name,
         u.login, u.email_address, u.cell, u.expiry_date, u.does_not_expire, u.administrative,
         u.deactivated, u.deleted,
         (u.does_not_expire = 0 AND u.expiry_date IS NOT NULL AND u.expiry_date < NOW()) AS expired
  FROM client_user u
  WHERE (Token IS NOT NULL AND Token <> '' AND u.token = Token)
     OR ((Token IS NULL OR Token = '') AND u.user_id = UserId);
END //

CREATE PROCEDURE PROC_Acquire_Client_Variables(IN ClientId INT UNSIGNED)
BEGIN
  SELECT name, example FROM client_variable WHERE client_id = ClientId ORDER BY name;
END //

DELIMITER ;
