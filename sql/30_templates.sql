-- Message templates with their tags, and the users' preferences.
-- Templates are entered by the merchant administration, another program. A template without a
-- client (client_id NULL) is a library template, offered to every client.
CREATE TABLE dispatch_template (
  template_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_id INT UNSIGNED NULL,
  label VARCHAR(100) NOT NULL,
  contents TEXT NOT NULL,
  language VARCHAR(10) NULL,
  account TINYINT(1) NOT NULL DEFAULT 0,
  marketing TINYINT(1) NOT NULL DEFAULT 0,
  broadcast TINYINT(1) NOT NULL DEFAULT 0,
  deleted TINYINT(1) NOT NULL DEFAULT 0,
  KEY (client_id)
);

CREATE TABLE dispatch_template_tag (
  template_id INT UNSIGNED NOT NULL,
  tag VARCHAR(50) NOT NULL,
  PRIMARY KEY (template_id, tag)
);

CREATE TABLE user_preference (
  user_id INT UNSIGNED NOT NULL,
  preference VARCHAR(39) NOT NULL,
  value VARCHAR(512) NOT NULL,
  updated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (user_id, preference)
);

DELIMITER //

-- TINYINT(1), so the column reads "True"/"False".
CREATE FUNCTION FUNC_Is_Template_Owned(TemplateClientId INT UNSIGNED, ClientId INT UNSIGNED)
  RETURNS TINYINT(1) DETERMINISTIC
BEGIN
  RETURN COALESCE(TemplateClientId = ClientId, 0);
END //

-- The client's own and library templates, by type (account, marketing), source (own, library),
-- broadcast (NULL: either), a part of the label and the Accept-Language value.
CREATE PROCEDURE PROC_Acquire_Dispatch_Templates(IN ClientId INT UNSIGNED, IN IsAccount TINYINT(1),
  IN IsMarket TINYINT(1), IN IsOwned TINYINT(1), IN IsLib TINYINT(1), IN IsBroadcast TINYINT(1),
  IN Label VARCHAR(255), IN Language VARCHAR(255))
BEGIN
  SELECT t.template_id, t.label, FUNC_Is_Template_Owned(t.client_id, ClientId) AS owned,
         GROUP_CONCAT(g.tag ORDER BY g.tag SEPARATOR ',') AS tags
  FROM dispatch_template t
  LEFT JOIN dispatch_template_tag g ON g.template_id = t.template_id
  WHERE t.deleted = 0
    AND ((IsOwned = 1 AND t.client_id = ClientId) OR (IsLib = 1 AND t.client_id IS NULL))
    AND ((IsAccount = 1 AND t.account = 1) OR (IsMarket = 1 AND t.marketing = 1))
    AND (IsBroadcast IS NULL OR t.broadcast = IsBroadcast)
    AND (Label IS NULL OR t.label LIKE CONCAT('%', Label, '%'))
    AND (Language IS NULL OR t.language IS NULL OR Language LIKE CONCAT(t.language, '%'))
  GROUP BY t.template_id, t.label, t.client_id
  ORDER BY t.label, t.template_id;
END //

CREATE PROCEDURE PROC_Acquire_Dispatch_Template(IN TemplateId INT UNSIGNED)
BEGIN
  SELECT t.client_id, c.dba_name AS client_name, t.label, t.contents, t.account, t.marketing,
         t.broadcast
  FROM dispatch_template t
  LEFT JOIN client c ON c.client_id = t.client_id
  WHERE t.template_id = TemplateId AND t.deleted = 0;
END //

CREATE PROCEDURE PROC_Read_User_Preference(IN UserId INT UNSIGNED, IN Preference VARCHAR(39))
BEGIN
  SELECT p.value, p.updated FROM user_preference p
  WHERE p.user_id = UserId AND p.preference = Preference;
END //

CREATE PROCEDURE PROC_Write_User_Preference(IN UserId INT UNSIGNED, IN Preference VARCHAR(39),
  IN Value VARCHAR(512))
BEGIN
  INSERT INTO user_preference (user_id, preference, value, updated)
  VALUES (UserId, Preference, Value, NOW())
  ON DUPLICATE KEY UPDATE user_preference.value = Value, user_preference.updated = NOW();
END //

-- The caller reads the affected row count: 0 means not found.
CREATE PROCEDURE PROC_Discard_User_Preference(IN UserId INT UNSIGNED, IN Preference VARCHAR(39))
BEGIN
  DELETE FROM user_preference WHERE user_preference.user_id = UserId
    AND user_preference.preference = Preference;
END //

DELIMITER ;
