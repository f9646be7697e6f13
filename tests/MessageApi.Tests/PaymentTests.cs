/*
 * Drives the payment features of the service: the pay and accounts endpoints directly, and the pay
 * keyword and pay-code replies through inbound texts posted to received. Fixtures are built
 * straight in the database. NewCell makes a merchant and a consented cell and returns the
 * client_cell_id. NewAccount attaches an account to that id, with its numbers encrypted by
 * Encrypt, and NewPayment adds a pending payment with a code and an expiry. Ids flow from one
 * helper into the next, so NewCell must run first, and results are checked in the texts sent to
 * the cell and in client_cell_payment rows.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MessageApi.Tests
{
    /// <summary>
    /// Shares the "service" collection with the other test classes, so it never runs at the same
    /// time as they do.
    /// </summary>
    [Collection("service")]
    public class PaymentTests
    {
        /// <summary>
        /// Encrypts a number as the merchant administration stores it: base64 of a 16-byte IV and
        /// the AES-256-CBC cipher text, keyed with SHA-256 of the setting's (base64) pass phrase.
        /// </summary>
        private static string Encrypt(string plain, string setting)
        {
            // AppSettings gives null for an absent key, and Convert.FromBase64String then throws,
            // so a missing account.key or route.key fails the test before any row is written. The
            // setting is decoded to text first, and only the text is hashed.
            string phrase = Encoding.UTF8.GetString(Convert.FromBase64String(ConfigurationManager.AppSettings[setting]));
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                // SHA-256 yields 32 bytes, which makes the key 256 bits; Aes.Create defaults to
                // CBC mode with PKCS7 padding.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(phrase));
                // A fresh random IV on each call means the same number encrypts differently every
                // time, so a stored value cannot be found by encrypting the number again.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain);
                    // The IV comes first, then the cipher text. A 12-digit account number pads to
                    // one 16-byte block, giving 32 bytes and 44 base64 characters; a 16-digit card
                    // number pads to two blocks, giving 48 bytes and 64 characters.
                    return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray());
                }
            }
        }

        /// <summary>A merchant allowed to send at any hour, and a confirmed cell of it that accepted account texts.</summary>
        private static ulong NewCell(out Merchant m, out string cell)
        {
            m = Service.NewMerchant();
            Service.Scalar("UPDATE client SET demonstrative = 1 WHERE client_id = @c", "@c", m.ClientId);
            cell = Service.NewCell();
            // INSERT IGNORE keeps the call from failing when the number already has a confirmation
            // row.
            Service.Scalar("INSERT IGNORE INTO cell_confirmation (cell, carrier) VALUES (@n, 'Stand-in')", "@n", "1" + cell);
            // The variables JSON sets amountdue to 12.50, the amount the pay keyword test expects
            // its requests to carry although it names none. The trailing SELECT LAST_INSERT_ID()
            // makes the scalar the new client_cell_id, which NewAccount and NewPayment take.
            return Convert.ToUInt64(Service.Scalar(
                "INSERT INTO client_cell (client_id, cell, language, is_account, accepted_account, variables) VALUES (@c, @n, 'en', 1, NOW(), @v); SELECT LAST_INSERT_ID();",
                "@c", m.ClientId, "@n", "1" + cell, "@v", "[{\"Key\":\"amountdue\",\"Value\":\"12.50\"}]"));
        }

        private static ulong NewAccount(ulong cellId, string token, string type, string number, string route)
        {
            // The account number is encrypted with account.key and the routing number with
            // route.key. Cards pass null for the routing number, which goes in unencrypted as
            // null. identifier holds the token that the pay endpoint looks the account up by.
            return Convert.ToUInt64(Service.Scalar(
                "INSERT INTO client_cell_account (client_cell_id, identifier, stock_number, label, account_holder_name, account_type, account_number, routing_number) VALUES (@i, @t, 'cust-1', 'Main', 'Pat Payer', @y, @a, @r); SELECT LAST_INSERT_ID();",
                "@i", cellId, "@t", token, "@y", type, "@a", Encrypt(number, "account.key"), "@r", route == null ? null : Encrypt(route, "route.key")));
        }

        private static ulong NewPayment(ulong cellId, ulong accountId, string code, int expiresInMinutes)
        {
            // code_expiry is reckoned in UTC on the database clock: 60 gives a code good for an
            // hour, and -5 gives one that expired five minutes ago. user_id 0 matches the rows the
            // pay keyword writes.
            return Convert.ToUInt64(Service.Scalar(
                "INSERT INTO client_cell_payment (client_cell_id, account_id, user_id, code, amount, code_expiry) VALUES (@i, @a, 0, @k, 12.50, UTC_TIMESTAMP() + INTERVAL @e MINUTE); SELECT LAST_INSERT_ID();",
                "@i", cellId, "@a", accountId, "@k", code, "@e", expiresInMinutes));
        }

        private static Reply Received(Merchant m, string cell, string text)
        {
            // Posts an inbound text from the cell to the merchant's DID using the merchant's Auth.
            // The text goes into the JSON unescaped, so callers pass plain words.
            return Service.Call("POST", "received/" + cell, m.Auth, "{\"message\":\"" + text + "\",\"did\":\"" + m.DId + "\"}");
        }

        [Fact]
        public void PayTextsTheRequestAndStoresTheCode()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            ulong accountId = NewAccount(cellId, "tok-1", "Checking", "000123456789", "011000015");

            Reply reply = Service.Call("POST", "pay/" + cell, m.UserAuth, "{\"token\":\"tok-1\",\"amount\":\"12.50\"}", "application/json");

            Assert.Equal(200, reply.Status);
            // The code is PMT followed by the account number's last four digits, so 000123456789
            // gives PMT6789. The payment belongs to the calling user rather than user 0 and is not
            // yet taken.
            object id = Service.Scalar("SELECT payment_id FROM client_cell_payment WHERE account_id = @a AND code = 'PMT6789' AND amount = 12.50 AND user_id = @u AND taken IS NULL",
                "@a", accountId, "@u", m.UserId);
            Assert.NotNull(id);
            // The reply carries the new payment's id, which must match the row just found.
            Assert.Contains("\"id\":\"" + id + "\"", reply.Body);
            // This overload of Assert.Contains passes if any text sent to the cell matches the
            // predicate.
            Assert.Contains(Service.Texts(cell), t => t.Contains("a payment of 12.50 from your checking account ending 6789 is requested. Reply PMT6789 to pay."));
        }

        [Fact]
        public void AccountsListsLastFourCardIssuerAndBankName()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            // INSERT IGNORE allows the bank row to exist already from another test.
            Service.Scalar("INSERT IGNORE INTO aba_bank (routing_number, bank_name) VALUES ('011000015', 'FIRST TEST BANK')");
            NewAccount(cellId, "tok-chk", "Checking", "000123456789", "011000015");
            NewAccount(cellId, "tok-card", "CreditCard", "4111111111111111", null);
            // 999999999 has no aba_bank row, so this account's issuer comes back empty.
            NewAccount(cellId, "tok-sav", "Savings", "000555554321", "999999999");

            Reply reply = Service.Call("GET", "accounts/" + cell, m.Auth, accept: "application/json");

            Assert.Equal(200, reply.Status);
            // Bank names are title-cased from the capitals stored in aba_bank, and last_four comes
            // from the account number that was stored encrypted.
            Assert.Contains("\"issuer\":\"First Test Bank\",\"label\":\"Main\",\"last_four\":\"6789\"", reply.Body);
            // A card has no routing number, so its issuer follows its number, and 4111… is
            // reported as Visa.
            Assert.Contains("\"issuer\":\"Visa\",\"label\":\"Main\",\"last_four\":\"1111\"", reply.Body);
            Assert.Contains("\"issuer\":\"\",\"label\":\"Main\",\"last_four\":\"4321\"", reply.Body);
            Assert.Contains("\"token\":\"tok-card\",\"type\":\"CreditCard\"", reply.Body);
            // Only the last four digits leave the service: neither the full account number nor the
            // routing number appears in the body.
            Assert.DoesNotContain("000123456789", reply.Body);
            Assert.DoesNotContain("011000015", reply.Body);
        }

        [Fact]
        public void PayKeywordTextsThePaymentRequestForEachAccount()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            Service.Scalar("INSERT IGNORE INTO aba_bank (routing_number, bank_name) VALUES ('011000015', 'FIRST TEST BANK')");
            NewAccount(cellId, "tok-chk", "Checking", "000123456789", "011000015");
            // A debit card sits beside the checking account, so the keyword must produce one
            // request per account.
            NewAccount(cellId, "tok-card", "DebitCard", "5500000000000004", null);

            // The inbound word pay starts the requests without naming an amount.
            Assert.Equal(200, Received(m, cell, "pay").Status);

            var texts = Service.Texts(cell);
            // The checking account is named by its bank from aba_bank, and the card by its issuer
            // and type.
            Assert.Contains(texts, t => t.Contains("a payment of 12.50 from your First Test Bank checking ending 6789 is requested. Reply PMT6789 to pay."));
            Assert.Contains(texts, t => t.Contains("a payment of 12.50 from your MasterCard debit card ending 0004 is requested. Reply PMT0004 to pay."));
            // COUNT(*) and COUNT(DISTINCT batch) joined as 2/1 means both requests were written in
            // a single batch, with user_id 0 rather than a user's id.
            Assert.Equal("2/1", Service.Scalar(
                "SELECT CONCAT(COUNT(*), '/', COUNT(DISTINCT batch)) FROM client_cell_payment WHERE client_cell_id = @i AND user_id = 0 AND amount = 12.50 AND code IN ('PMT6789', 'PMT0004') AND taken IS NULL", "@i", cellId));
        }

        [Fact]
        public void PayCodeReplyMarksThePaymentTaken()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            // The account is created inline and its id passed straight to NewPayment; the
            // 60-minute expiry keeps the code valid.
            ulong paymentId = NewPayment(cellId, NewAccount(cellId, "tok-1", "Checking", "000123456789", null), "PMT6789", 60);

            // The reply is in lower case, so codes are matched without regard to case.
            Assert.Equal(200, Received(m, cell, "pmt6789").Status);

            Assert.Contains(Service.Texts(cell), t => t.Contains("Thank you, your payment was processed."));
            // Taking the code both sets taken and marks processed = 1.
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_payment WHERE payment_id = @p AND taken IS NOT NULL AND processed = 1", "@p", paymentId)));
        }

        [Fact]
        public void PayRefusesAMissingTokenAnUnknownAccountAndABadAmount()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            NewAccount(cellId, "tok-1", "Checking", "000123456789", null);
            // A second merchant's cell gets its own account, tok-other, whose token must not work
            // from the first merchant's cell.
            NewAccount(NewCell(out Merchant other, out string otherCell), "tok-other", "Checking", "000123451111", null);

            // Each case goes to the first merchant's cell and must be refused with 400 and its
            // message. An unknown token and another merchant's token get the same message, and
            // zero, negative, non-numeric and missing amounts share another.
            foreach (var c in new[] {
                new { Body = "{\"amount\":\"12.50\"}", Error = "Account token is missing" },
                new { Body = "{\"token\":\"tok-none\",\"amount\":\"12.50\"}", Error = "Account identity could not be determined" },
                new { Body = "{\"token\":\"tok-other\",\"amount\":\"12.50\"}", Error = "Account identity could not be determined" },
                new { Body = "{\"token\":\"tok-1\",\"amount\":\"0.00\"}", Error = "Amount is missing, invalid or less than or equal to zero" },
                new { Body = "{\"token\":\"tok-1\",\"amount\":\"-5\"}", Error = "Amount is missing, invalid or less than or equal to zero" },
                new { Body = "{\"token\":\"tok-1\",\"amount\":\"twelve\"}", Error = "Amount is missing, invalid or less than or equal to zero" },
                new { Body = "{\"token\":\"tok-1\"}", Error = "Amount is missing, invalid or less than or equal to zero" },
            })
            {
                Reply reply = Service.Call("POST", "pay/" + cell, m.UserAuth, c.Body);
                Assert.Equal(400, reply.Status);
                Assert.Contains(c.Error, reply.Body);
            }
            // No refused request left a payment row or sent a text.
            Assert.Equal(0L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_payment WHERE client_cell_id = @i", "@i", cellId)));
            Assert.Empty(Service.Texts(cell));
        }

        [Fact]
        public void PayCodeReplyAnswersAnExpiredOrUnknownCodeAndTakesNothing()
        {
            ulong cellId = NewCell(out Merchant m, out string cell);
            ulong accountId = NewAccount(cellId, "tok-1", "Checking", "000123456789", null);
            ulong expired = NewPayment(cellId, accountId, "PMT6789", -5);
            ulong taken = NewPayment(cellId, accountId, "PMT1111", 60);
            // PMT1111 is marked as already taken, so a reply repeating it is answered as not
            // found, the same as a code that never existed.
            Service.Scalar("UPDATE client_cell_payment SET taken = UTC_TIMESTAMP(), processed = 1 WHERE payment_id = @p", "@p", taken);
            // PMT2222 stays pending and is never replied to; the count below shows that the other
            // replies did not take it.
            NewPayment(cellId, accountId, "PMT2222", 60);

            // Every reply is answered 200, and the outcome shows only in the text sent back.
            Assert.Equal(200, Received(m, cell, "PMT6789").Status);
            Assert.Equal(200, Received(m, cell, "PMT0000").Status);
            Assert.Equal(200, Received(m, cell, "PMT1111").Status);

            var texts = Service.Texts(cell);
            Assert.Contains(texts, t => t.Contains("Pay code PMT6789 has expired. No payment was made."));
            Assert.Contains(texts, t => t.Contains("Pay code PMT0000 was not found. No payment was made."));
            Assert.Contains(texts, t => t.Contains("Pay code PMT1111 was not found. No payment was made."));
            // Only the row marked taken above is counted, so none of the three replies took a
            // payment.
            Assert.Equal(1L, Convert.ToInt64(Service.Scalar("SELECT COUNT(*) FROM client_cell_payment WHERE client_cell_id = @i AND taken IS NOT NULL", "@i", cellId)));
            // The result is DBNull rather than null, because the row exists and only its taken
            // column is empty.
            Assert.Equal(DBNull.Value, Service.Scalar("SELECT taken FROM client_cell_payment WHERE payment_id = @p", "@p", expired));
        }
    }
}
