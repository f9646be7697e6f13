-- Payments: a cell's stored accounts, the pay codes texted for them (POST /sms/pay/{cell} and the
-- PAY keyword) and the bank names of routing numbers (GET /sms/accounts/{cell}).
-- Stored accounts are entered by the merchant administration, another program. Account and
-- routing numbers are kept encrypted (base64 of a 16-byte IV + AES-256-CBC cipher text; see
-- Utilities.Decode and the account.key / route.key settings); only the service decrypts them.
CREATE TABLE client_cell_account (
  account_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_cell_id BIGINT UNSIGNED NOT NULL,
  identifier VARCHAR(64) NOT NULL,          -- the token callers name the account by
  stock_number VARCHAR(64) NOT NULL,        -- the customer the account belongs to
  label VARCHAR(50),
  account_holder_name VARCHAR(100),
  account_type VARCHAR(10) NOT NULL,        -- an AccountTypes name: Checking, Savings, DebitCard, CreditCard
  account_number VARCHAR(255) NOT NULL,     -- encrypted with account.key
  routing_number VARCHAR(255) NULL,         -- encrypted with route.key; none for cards
  discarded TINYINT(1) NOT NULL DEFAULT 0,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY ux_client_cell_account (client_cell_id, identifier)
);

-- One row per pay code texted: the cell answers with the code to take the payment.
CREATE TABLE client_cell_payment (
  payment_id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY,
  client_cell_id BIGINT UNSIGNED NOT NULL,
  account_id BIGINT UNSIGNED NOT NULL,
  user_id INT UNSIGNED NULL,                -- who asked; 0 when the cell texted PAY
  code VARCHAR(16) NOT NULL,
  amount DECIMAL(12,2) NOT NULL,
  note VARCHAR(255),
  reference VARCHAR(100),
  batch VARCHAR(40),                        -- codes sent in one PAY reply share a batch
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  code_expiry DATETIME NOT NULL,            -- UTC, as the code compares it
  taken DATETIME NULL,                      -- when the cell answered with the code
  processed TINYINT(1) NULL,
  KEY ix_cell_payment_code (client_cell_id, code)
);

-- ABA routing numbers and their banks, loaded from the routing directory by the administration.
-- Shipped empty.
CREATE TABLE aba_bank (
  routing_number CHAR(9) PRIMARY KEY,
  bank_name VARCHAR(100) NOT NULL,
  city VARCHAR(50),
  state CHAR(2)
);

DELIMITER //

-- What PROC_Acquire_Client_Cell_Meta_Data tells as account? and pay? (FALSE in 20_cells.sql):
-- the cell has a stored account; the cell has a pay code not yet taken (expired ones too, so an
-- expired code is answered as such).
DROP FUNCTION FUNC_Has_Cell_Account //
CREATE FUNCTION FUNC_Has_Cell_Account(ClientCellId BIGINT UNSIGNED) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM client_cell_account a WHERE a.client_cell_id = ClientCellId AND a.discarded = 0);
END //

DROP FUNCTION FUNC_Has_Cell_Pay_Pending //
CREATE FUNCTION FUNC_Has_Cell_Pay_Pending(ClientCellId BIGINT UNSIGNED) RETURNS TINYINT(1)
  READS SQL DATA
BEGIN
  RETURN EXISTS (SELECT 1 FROM client_cell_payment p WHERE p.client_cell_id = ClientCellId AND p.taken IS NULL);
END //

-- The cell's stored accounts, oldest first.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Accounts(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15))
BEGIN
  SELECT a.account_id, a.client_cell_id, a.identifier, a.stock_number, a.label, a.account_holder_name,
         a.account_type, a.account_number, a.routing_number
  FROM client_cell c
  JOIN client_cell_account a ON a.client_cell_id = c.client_cell_id
  WHERE c.client_id = ClientId AND c.cell = Cell AND a.discarded = 0
  ORDER BY a.account_id;
END //

-- One stored account of the cell, by its token.
CREATE PROCEDURE PROC_Acquire_Client_Cell_Account(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15), IN Identifier VARCHAR(64))
BEGIN
  SELECT a.account_id, a.client_cell_id, a.account_type, a.account_number, a.routing_number
  FROM client_cell c
  JOIN client_cell_account a ON a.client_cell_id = c.client_cell_id
  WHERE c.client_id = ClientId AND c.cell = Cell AND a.identifier = Identifier AND a.discarded = 0;
END //

-- The bank name of a routing number; no row when it is not known.
CREATE PROCEDURE PROC_ValidateAba(IN AbaNumber VARCHAR(9))
BEGIN
  SELECT b.bank_name AS BankName, b.city AS City, b.state AS State
  FROM aba_bank b WHERE b.routing_number = AbaNumber;
END //

-- Stores a pay code for one of the cell's accounts; the code is good for a day. Answers the new
-- payment_id, or 0 when the account is not the cell's.
CREATE PROCEDURE PROC_Insert_Client_Cell_Payment(IN ClientCellId BIGINT UNSIGNED, IN AccountId BIGINT UNSIGNED,
  IN UserId INT UNSIGNED, IN Code VARCHAR(16), IN Amount DECIMAL(12,2), IN Note VARCHAR(255),
  IN Reference VARCHAR(100), IN Batch VARCHAR(40))
BEGIN
  DECLARE id BIGINT UNSIGNED DEFAULT 0;
  INSERT INTO client_cell_payment (client_cell_id, account_id, user_id, code, amount, note, reference, batch, code_expiry)
  SELECT a.client_cell_id, a.account_id, UserId, Code, Amount, Note, Reference, Batch, UTC_TIMESTAMP() + INTERVAL 1 DAY
  FROM client_cell_account a
  WHERE a.account_id = AccountId AND a.client_cell_id = ClientCellId AND a.discarded = 0;
  IF ROW_COUNT() > 0 THEN
    SET id = LAST_INSERT_ID();
  END IF;
  SELECT id AS payment_id;
END //

-- The latest pay code of that text not yet taken for the cell, expired or not (the caller
-- answers an expired code with its own text).
CREATE PROCEDURE PROC_Acquire_Cell_Payment_Meta_Data(IN ClientId INT UNSIGNED, IN Cell VARCHAR(15), IN PayCode VARCHAR(16))
BEGIN
  SELECT p.payment_id, p.account_id, p.amount, p.note, p.reference, p.batch, p.code_expiry
  FROM client_cell c
  JOIN client_cell_payment p ON p.client_cell_id = c.client_cell_id
  WHERE c.client_id = ClientId AND c.cell = Cell AND p.code = PayCode AND p.taken IS NULL
  ORDER BY p.payment_id DESC
  LIMIT 1;
END //

-- Marks a pay code taken (answered by the cell); a code is taken once.
CREATE PROCEDURE PROC_Mark_Cell_Payment_Taken(IN PaymentId BIGINT UNSIGNED, IN Processed TINYINT(1))
BEGIN
  UPDATE client_cell_payment p SET p.taken = UTC_TIMESTAMP(), p.processed = Processed
  WHERE p.payment_id = PaymentId AND p.taken IS NULL;
END //

DELIMITER ;
