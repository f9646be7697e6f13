-- Stand-in for the merchant administration (another program), which creates clients, their
-- users and their DIDs: one client with its provider key and API token, one user (password
-- demo-password, stored as the service hashes it) and one DID, for trying the service by hand.
-- Loaded by scripts/start.sh.
INSERT INTO client (client_token, dba_name, phone, ivr_phone, payment_url, sms_api_key, time_zone_offset)
VALUES ('demo-client-token', 'Demo Merchant', '5550100100', '5550100101', 'https://pay.example.com/', 'demo-provider-key', 0);
SET @client = LAST_INSERT_ID();
INSERT INTO client_user (client_id, token, first_name, last_name, login, email_address, cell, gatekey)
VALUES (@client, 'demo-user-token', 'Dana', 'Demo', 'dana', 'dana@example.com', '5550100102',
  SHA2(CONCAT(@client, ':', 'demo-password'), 256));
INSERT INTO client_did (client_id, did, is_default) VALUES (@client, '5550100200', 1);
INSERT INTO client_variable (client_id, name, example) VALUES (@client, 'amountdue', '25.00'), (@client, 'firstname', 'Pat');
