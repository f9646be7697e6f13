-- One-time pins (POST /sms/otpn/{cell}, GET /sms/otpn/{id}/{pin}) and the push delivery
-- endpoints (GET /sms/push/pending/{batch}/{count}, PUT /sms/push/{id}/delivered).
-- The pins are issued under an id only: the verifier names the id and the pin it was texted.
CREATE TABLE one_time_pin (
  otpn_id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  pin VARCHAR(6) NOT NULL,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

-- Stores a new pin and answers its id.
CREATE PROCEDURE PROC_Insert_One_Time_Pin(IN Pin VARCHAR(6))
BEGIN
  INSERT INTO one_time_pin (pin) VALUES (Pin);
  SELECT LAST_INSERT_ID() AS otpn_id;
END //

-- Whether that pin was issued under that id ("True"/"False").
CREATE PROCEDURE PROC_Does_One_Time_Pin_Exist(IN OTPNId INT UNSIGNED, IN Pin VARCHAR(6))
BEGIN
  DECLARE found TINYINT(1) DEFAULT 0;
  SELECT EXISTS (SELECT 1 FROM one_time_pin p WHERE p.otpn_id = OTPNId AND p.pin = Pin) INTO found;
  SELECT found AS found;
END //

-- Hands the queued notifications that no batch has taken yet to this batch (the oldest first,
-- at most MaxResults), then answers the batch's undelivered ones with their device's token.
CREATE PROCEDURE PROC_Acquire_Pending_Push_Notifications(IN Batch VARCHAR(40), IN MaxResults SMALLINT UNSIGNED)
BEGIN
  UPDATE push_notification p SET p.batch = Batch
  WHERE p.batch IS NULL AND p.delivered IS NULL
  ORDER BY p.push_id LIMIT MaxResults;

  SELECT p.push_id, d.provider, d.token, p.alert, p.sender, p.type
  FROM push_notification p
  JOIN user_device d ON d.device_id = p.device_id
  WHERE p.batch = Batch AND p.delivered IS NULL
  ORDER BY p.push_id LIMIT MaxResults;
END //

-- Marks a notification delivered; "True" only when it was not already.
CREATE PROCEDURE PROC_Mark_Push_Notification_Delivered(IN PushId BIGINT UNSIGNED)
BEGIN
  DECLARE marked TINYINT(1) DEFAULT 0;
  UPDATE push_notification p SET p.delivered = NOW() WHERE p.push_id = PushId AND p.delivered IS NULL;
  SET marked = ROW_COUNT() > 0;
  SELECT marked AS marked;
END //

DELIMITER ;
