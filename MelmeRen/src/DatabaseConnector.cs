/*
 * Wraps a remote SQL endpoint. Each public method builds a SQL statement, mostly by joining
 * escaped strings and numbers, posts it as form data to the URL from application settings through
 * one shared HttpClient, and blocks until the reply arrives. Select replies are parsed as a JSON
 * array of row objects, and single-value lookups read only the first row. Update and insert
 * replies are read as an integer, and the call reports success when it is above zero. Logins hash
 * the given password with a stored salt using SHA-512, FTP passwords are stored Rijndael-encrypted
 * under a fresh key per call, and closeConnection disposes the client, so no call may follow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelmeRen
{
    public class DatabaseConnector
    {
        /// <summary>
        /// Endpoint address read once from application settings in the constructor; every request
        /// in this class posts to it.
        /// </summary>
        private string urlLaravel;
        /// <summary>
        /// One client shared by all requests of this connector; it lives until closeConnection
        /// disposes it.
        /// </summary>
        HttpClient client;

        public DatabaseConnector()
        {
            urlLaravel = Properties.Settings.Default.db_connector_url;
            client = new HttpClient();
        }

        /// <summary>
        /// Disposes the shared client. Any later request on this instance throws, because a
        /// disposed HttpClient cannot send.
        /// </summary>
        public void closeConnection()
        {
            client.Dispose();
        }

        /// <summary>
        /// Appends the salt to the password, hashes the UTF-8 bytes with SHA-512 and returns the 64
        /// hash bytes as 128 upper-case hex characters, two per byte (a byte of 10 becomes "0A").
        /// The upper-case form is what passwordOk compares against.
        /// </summary>
        private string CreatePasswordHash(string password, string salt)
        {
            string saltedPassword = password + salt;
            System.Security.Cryptography.SHA512 sha512 = new System.Security.Cryptography.SHA512Managed();
            var bytes = System.Text.Encoding.UTF8.GetBytes(saltedPassword);
            var hash = sha512.ComputeHash(bytes);
            string result = string.Empty;
            foreach (var x in hash)
            {
                result += x.ToString("X2");
            }
            sha512.Clear();
            return result;
        }

        private string encryptStringWithRijndael(string plainText, byte[] Key, byte[] IV)
        {
            // An empty string is rejected as well as null, so a blank password cannot be encrypted
            // and throws ArgumentNullException.
            if (plainText == null || plainText.Length <= 0) { throw new ArgumentNullException("plainText"); }
            if (Key == null || Key.Length <= 0) { throw new ArgumentNullException("Key"); }
            if (IV == null || IV.Length <= 0) { throw new ArgumentNullException("Key"); }
            byte[] encrypted;

            // A new algorithm instance is built here and given the caller's key and IV, so its key
            // size follows the length of the key passed in.
            using (System.Security.Cryptography.Rijndael rijAlg = System.Security.Cryptography.Rijndael.Create())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;
                System.Security.Cryptography.ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        // The writer encodes the text and pushes it through the encryptor.
                        // Disposing it also closes the crypto stream, which writes the final
                        // padded block.
                        using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // Read only after the writer and crypto stream are closed; reading earlier
                        // would miss the last block. ToArray still works on a closed MemoryStream.
                        encrypted = memoryStream.ToArray();
                    }
                }

            }

            // Base64 keeps the binary cipher text intact when it is placed in a text column and a
            // SQL string literal.
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses encryptStringWithRijndael: decodes the Base64 text and decrypts it with the
        /// same key and IV, then reads the whole plaintext. The key and IV must be the ones used to
        /// encrypt, or the padding check fails and decryption throws.
        /// </summary>
        private string decryptStringWithRijndael(string cipherString, byte[] Key, byte[] IV)
        {
            // Decoding happens before the checks. A null string throws while decoding, an empty
            // string decodes to no bytes and is rejected below, and malformed Base64 throws a
            // FormatException.
            byte[] cipherText = Convert.FromBase64String(cipherString);
            if (cipherText == null || cipherText.Length <= 0) { throw new ArgumentNullException("cipherText"); }
            if (Key == null || Key.Length <= 0) { throw new ArgumentNullException("Key"); }
            if (IV == null || IV.Length <= 0) { throw new ArgumentNullException("Key"); }

            string plaintext = null;
            using (System.Security.Cryptography.Rijndael rijAlg = System.Security.Cryptography.Rijndael.Create())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;
                System.Security.Cryptography.ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherText))
                {
                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (System.IO.StreamReader streamReader = new System.IO.StreamReader(cryptoStream))
                        {
                            plaintext = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }

        /// <summary>
        /// Doubles each backslash first, then doubles each single quote, so a\b becomes a\\b and
        /// it's becomes it''s. Callers put the result between single quotes. A null stays null, and
        /// C# string concatenation turns that into an empty literal, so a null username matches ''.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Sends one statement as form field query0. When values are given they are serialized as a
        /// JSON array in params0, so the statement can use ? placeholders; ("user1", 5) becomes
        /// ["user1",5]. Without values, only query0 is sent. The call blocks on .Result, so network
        /// errors arrive wrapped in an AggregateException.
        /// </summary>
        public string responseTo(string queryToExecute, params object[] values)
        {
            var formData = new Dictionary<string, string>();
            formData.Add("query0", queryToExecute);
            if (values.Length > 0) formData.Add("params0", JsonConvert.SerializeObject(values));
            FormUrlEncodedContent content = new FormUrlEncodedContent(formData);

            // PostAsync does not throw on a non-success HTTP status, so an error page from the
            // endpoint comes back as the reply text.
            var response = client.PostAsync(urlLaravel, content).Result;

            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts a caller-built form as it is. insertOrSpliceStimuli uses it to send several
        /// statements at once under the keys query0, query1, query2.
        /// </summary>
        public string responseToMultiple(FormUrlEncodedContent content)
        {
            var response = client.PostAsync(urlLaravel, content).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        public bool testConnection()
        {
            try
            {
                // Any reply that arrives counts as connected, whatever its content or status code.
                // Only failures that surface as AggregateException, such as an unreachable host,
                // give false; other exceptions propagate.
                return responseTo("SELECT * FROM test WHERE archived=0") != null;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the stored hash and salt for an active user, hashes the given password with that
        /// salt, and compares the two. The request runs outside the try, so transport errors are
        /// not converted here.
        /// </summary>
        public bool passwordOk(string usr, string pass)
        {
            bool ok = false;
            string queryToExecute = "SELECT password, salt FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            string salt;
            string password;
            try
            {
                // Only the first returned row is used. An empty array, for example an unknown
                // username, fails at index 0 and ends in the JsonException below.
                dynamic arrayParsed = JArray.Parse(resp);
                salt = arrayParsed[0]["salt"];
                password = arrayParsed[0]["password"];
                string hash = this.CreatePasswordHash(pass, salt);
                // The stored hash is upper-cased because CreatePasswordHash emits upper-case hex,
                // so a hash stored in lower case still matches.
                ok = (hash.CompareTo(password.ToUpper()) == 0);
            }
            catch
            {
                // Every failure in the block, from parsing, a missing salt or a null stored
                // password, is replaced by this exception, and its original cause is not kept.
                throw new JsonException(Environment.NewLine + "Can not parse user/pass from database!");
            }
            return ok;
        }

        /// <summary>
        /// Each call makes a fresh 128-bit key and IV, encrypts the password with them and stores
        /// cipher text, key and IV together in the user's row. Calling it again replaces all three.
        /// It returns true when the reply is an integer above zero.
        /// </summary>
        public bool setFtpPass(string usr, string pass)
        {
            string queryToExecute;
            using (System.Security.Cryptography.Rijndael crypt = System.Security.Cryptography.Rijndael.Create())
            {
                // With KeySize 128 the generated key is 16 bytes. The IV follows the default
                // 128-bit block size and is also 16 bytes, so each is stored as 24 Base64
                // characters.
                crypt.KeySize = 128;
                crypt.GenerateKey();
                crypt.GenerateIV();
                string encryptedPass = encryptStringWithRijndael(pass, crypt.Key, crypt.IV);
                // Cipher text, key and IV are stored as Base64, so no byte is lost in the text columns.
                queryToExecute = "UPDATE tester SET ftp_pass = '" + escapeSql(encryptedPass) + "', ftp_key = '" + escapeSql(Convert.ToBase64String(crypt.Key)) + "', ftp_salt = '" + escapeSql(Convert.ToBase64String(crypt.IV)) + "' WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            }
            string resp = responseTo(queryToExecute);
            // Convert.ToInt32 throws if the reply is not an integer, for example an error text
            // from the endpoint.
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Returns a two-element array holding the FTP user at index 0 and the decrypted password
        /// at index 1. Both are empty strings when either stored field is missing. No row at all
        /// throws at index 0.
        /// </summary>
        public string[] getFtpCredentials(string usr)
        {
            var credentials = new string[2];
            string queryToExecute = "SELECT ftp_user, ftp_pass, ftp_key, ftp_salt FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            if (arrayParsed[0].ftp_user != null && arrayParsed[0].ftp_pass != null) // if not null
            {
                credentials[0] = arrayParsed[0]["ftp_user"];
                // The password is stored encrypted by setFtpPass, with its key and IV beside it.
                credentials[1] = decryptStringWithRijndael((string)arrayParsed[0]["ftp_pass"], Convert.FromBase64String((string)arrayParsed[0]["ftp_key"]), Convert.FromBase64String((string)arrayParsed[0]["ftp_salt"]));
            }
            else
            {
                credentials[0] = "";
                credentials[1] = "";
            }

            return credentials;
        }

        /// <summary>
        /// Reads insight_code from the first active row for the user. It throws when no row comes
        /// back.
        /// </summary>
        public string getInsightCode(string usr)
        {
            string queryToExecute = "SELECT insight_code FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["insight_code"];
        }

        /// <summary>
        /// Reads the user's type id as an integer from the first active row. A null column value
        /// makes Convert.ToInt32 return 0.
        /// </summary>
        public int getUserType(string usr)
        {
            string queryToExecute = "SELECT aux_user_type_id FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return Convert.ToInt32(arrayParsed[0]["aux_user_type_id"]);
        }

        public string getLanguage(string usr)
        {
            string queryToExecute = "SELECT app_language FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["app_language"];
        }

        /// <summary>
        /// Joins the user's assignments with the unarchived tests and copies each returned row into
        /// a DataRecord, in the order the endpoint returns them. No rows gives an empty array.
        /// </summary>
        public DataRecord[] getDataForUser(string usr)
        {
            List<DataRecord> dataForUser = new List<DataRecord>();
            DataRecord data;
            string queryToExecute = "SELECT test.id, test.name, aux_test_type_id, aux_test_status_id, duration, deadline, test_path, version, description, attempt_count, current_task FROM tester_has_test, test WHERE test.archived=0 AND tester_has_test.tester_username = '" + escapeSql(usr) + "' AND tester_has_test.test_id = test.id";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            foreach (dynamic obj in arrayParsed.Children<JObject>())
            {
                data = new DataRecord();
                data.test_id = obj["id"];
                data.path = obj["test_path"];
                data.name = obj["name"];
                data.type = obj["aux_test_type_id"];
                data.status = obj["aux_test_status_id"];
                data.duration = obj["duration"];
                // The deadline is converted to DateTime and stored as the current culture's short
                // date, so the time of day is dropped and the text format depends on the machine.
                DateTime deadline = obj["deadline"];
                data.deadline = deadline.ToShortDateString();
                data.version = obj["version"];
                data.test_description = obj["description"];
                data.attempt_count = obj["attempt_count"];
                data.start_task_name = obj["current_task"];
                dataForUser.Add(data);
            }
            return dataForUser.ToArray();
        }

        /// <summary>
        /// Looks up a test type name by numeric id. The int goes straight into the SQL, and an
        /// unknown id throws at index 0.
        /// </summary>
        public string getType(int type_id)
        {
            string queryToExecute = "SELECT type FROM aux_test_type WHERE id = " + type_id;
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["type"];
        }

        public string getStatus(int status_id)
        {
            string queryToExecute = "SELECT name FROM aux_test_status WHERE id = " + status_id;
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["name"];
        }

        /// <summary>
        /// Unlike the lookups above, this and the next few tester queries have no archived=0
        /// filter, so an archived tester's row is returned too.
        /// </summary>
        public int getAuxPanelId(string usr)
        {
            string queryToExecute = "SELECT aux_panel_id FROM tester WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return Convert.ToInt32(arrayParsed[0]["aux_panel_id"]);
        }

        public string getPanelLink(string usr)
        {
            string queryToExecute = "SELECT panel_link FROM tester WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["panel_link"];
        }

        public string getSpeedsterLink(string usr)
        {
            string queryToExecute = "SELECT speedster_link FROM tester WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["speedster_link"];
        }

        public string getSurveyArgs(string usr)
        {
            string queryToExecute = "SELECT survey_args FROM tester WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["survey_args"];
        }

        /// <summary>
        /// Same lookup pattern, but a null or missing tester_browser value is returned as an empty
        /// string, so callers never get null.
        /// </summary>
        public string getTesterBrowser(string usr)
        {
            string tester_browser = "";
            string queryToExecute = "SELECT tester_browser FROM tester WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            tester_browser = arrayParsed[0]["tester_browser"];
            tester_browser = tester_browser == null ? "": tester_browser; 
            return tester_browser;
        }

        /// <summary>
        /// Reads the deadline of one user's assignment and converts it with Convert.ToDateTime. A
        /// null value gives DateTime.MinValue, and no row throws at index 0.
        /// </summary>
        public DateTime getDeadline(string usr, int test_id)
        {
            string queryToExecute = "SELECT deadline FROM tester_has_test WHERE tester_username = '" + escapeSql(usr) + "' AND test_id = " + test_id;
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return Convert.ToDateTime(arrayParsed[0]["deadline"]);
        }

        /// <summary>
        /// Here the username and test id travel as parameters in params0 and fill the ?
        /// placeholders, instead of being joined into the SQL text.
        /// </summary>
        public int getStatusForUser(string usr, int test_id)
        {
            string queryToExecute = "SELECT aux_test_status_id FROM tester_has_test WHERE tester_username = ? AND test_id = ?";
            string resp = responseTo(queryToExecute, usr, test_id);
            dynamic arrayParsed = JArray.Parse(resp);
            return Convert.ToInt32(arrayParsed[0]["aux_test_status_id"]);
        }

        /// <summary>
        /// Update methods from here on share one pattern. They build an UPDATE for the user's row,
        /// send it, and return true only when the integer reply is above zero. A reply of 0, such
        /// as no matching row, gives false, and a non-numeric reply throws.
        /// </summary>
        public bool setStatus(string usr, int test_id, int status)
        {
            string queryToExecute = "UPDATE tester_has_test SET aux_test_status_id = " + status + " WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool setAttemptCount(string usr, int test_id, int attempt_count)
        {
            string queryToExecute = "UPDATE tester_has_test SET attempt_count = " + attempt_count + " WHERE test_id = "+test_id+" AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Stores the task name so getDataForUser can return it later as start_task_name.
        /// </summary>
        public bool setStartTask(string usr, int test_id, string taskName)
        {
            string queryToExecute = "UPDATE tester_has_test SET current_task = '" + escapeSql(taskName) + "' WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// The date text is stored exactly as the caller formats it; nothing here checks or
        /// converts it.
        /// </summary>
        public bool setStartDate(string usr, int test_id, string start_date)
        {
            string queryToExecute = "UPDATE tester_has_test SET start_date = '" + escapeSql(start_date) + "' WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool setEndDate(string usr, int test_id, string end_date)
        {
            string queryToExecute = "UPDATE tester_has_test SET end_date = '" + escapeSql(end_date) + "' WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool setResultsPath(string usr, int test_id, string results_path)
        {
            string queryToExecute = "UPDATE tester_has_test SET results_path = '" + escapeSql(results_path) + "' WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool setSpeedster(string usr, int test_id)
        {
            string queryToExecute = "UPDATE tester_has_test SET speedster = 1 WHERE test_id = " + test_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Sets the usability id of one tester-stimulus link to the fixed value 1, overwriting any
        /// earlier value.
        /// </summary>
        public bool setStimuliUsabilityToDummy(string usr, int stimuli_id)
        {
            string queryToExecute = "UPDATE tester_has_stimuli SET aux_stimuli_usability_id = 1 WHERE stimuli_id = " + stimuli_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Both result paths are built in SQL from the FTP prefix and each stimulus name. With
        /// prefix res/ and name s1 they become res/s1.csv and res/s1_corrected.csv. stimuli_names
        /// is inserted without escaping, so the caller must pass a ready SQL list such as
        /// 's1','s2'.
        /// </summary>
        public bool setStimuliResultsPath(string usr, string ftp_path, string stimuli_names)
        {
            string queryToExecute = "UPDATE tester_has_stimuli, stimuli SET stimuli_results_path="+
                " CONCAT('" + escapeSql(ftp_path) + "', stimuli.name, '.csv')"+
                " ,`stimuli_corrected_results_path`= CONCAT('" + escapeSql(ftp_path) + "', stimuli.name, '_corrected.csv')" +
                " WHERE tester_username = '" + escapeSql(usr) + "' AND stimuli_id = stimuli.id AND stimuli.name IN (" + stimuli_names  + ")";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool setStimuliOrder(string usr, int stimuli_id, int ordinal_no)
        {
            string queryToExecute = "UPDATE tester_has_stimuli SET ordinal_no = "+ordinal_no+" WHERE stimuli_id = " + stimuli_id + " AND tester_username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// The increment happens in SQL, so it builds on the stored value rather than on a value
        /// read earlier.
        /// </summary>
        public bool increaseTotalTestsDoneForTester(string usr)
        {
            string queryToExecute = "UPDATE tester SET total_tests_done = total_tests_done + 1 WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        public bool increaseLoginFailuresForTester(string usr)
        {
            string queryToExecute = "UPDATE tester SET pt_login_failed_count = pt_login_failed_count + 1 WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Adds the given amount to the stored credit_count. A negative amount lowers it.
        /// </summary>
        public bool increaseCreditCount(string usr, int test_id, int credit_count)
        {
            string queryToExecute = "UPDATE tester_has_test SET credit_count = credit_count + "+ credit_count+" WHERE tester_username = '" + escapeSql(usr) + "' AND test_id = " + test_id;
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Stores the local machine time in 24-hour yyyy-MM-dd HH:mm:ss form. That text holds only
        /// digits, dashes, colons and a space, so it is not escaped.
        /// </summary>
        public bool setLastLoginDatetime(string usr)
        {
            var datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string queryToExecute = "UPDATE tester SET pt_last_login = '" + datetime + "' WHERE username = '" + escapeSql(usr) + "'";
            string resp = responseTo(queryToExecute);
            return Convert.ToInt32(resp) > 0;
        }

        /// <summary>
        /// Collects every stimulus id linked to the test, in reply order. No links gives an empty
        /// array.
        /// </summary>
        public int[] getTestStimuliIds(int test_id)
        {
            List<int> stimuliIds = new List<int>();
            string queryToExecute = "SELECT stimuli_id FROM test_has_stimuli WHERE test_id = " + test_id;
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            int stim_id;
            foreach (dynamic obj in arrayParsed.Children<JObject>())
            {
                stim_id = obj["stimuli_id"];
                stimuliIds.Add(stim_id);
            }
            return stimuliIds.ToArray();
        }

        public string getStimuliName(int stimuli_id)
        {
            string queryToExecute = "SELECT name FROM stimuli WHERE id = " + stimuli_id;
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["name"];
        }

        /// <summary>
        /// Stimulus ids for the group the user is assigned to within the test. group is backquoted
        /// because it is a reserved SQL word.
        /// </summary>
        public int[] getGroupStimuliIds(int test_id, string username)
        {
            List<int> stimuliIds = new List<int>();
            string queryToExecute = "SELECT stimuli_id FROM `group`, group_has_stimuli, tester_has_test WHERE `group`.id=group_has_stimuli.group_id AND tester_has_test.group_id = group.id AND tester_has_test.test_id = "
                + test_id + " AND tester_username = '" + escapeSql(username) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            int stim_id;
            foreach (dynamic obj in arrayParsed.Children<JObject>())
            {
                stim_id = obj["stimuli_id"];
                stimuliIds.Add(stim_id);
            }
            return stimuliIds.ToArray();
        }

        /// <summary>
        /// Returns the highest stimulus id. insertOrSpliceStimuli calls it right after inserting a
        /// row to learn that row's id.
        /// </summary>
        private int getLastStimuliId()
        {
            string queryToExecute = "SELECT MAX(id) AS max_id FROM stimuli";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            return arrayParsed[0]["max_id"];
        }

        /// <summary>
        /// Finds a stimulus already linked to the test with the same URL and task name. It returns
        /// -1 when none exists and takes the first id when several match.
        /// </summary>
        private int getStimuliIdByUrlAndTaskName(int test_id, string url, string task_name)
        {
            int stimulus_id = -1;
            string queryToExecute = "SELECT id FROM stimuli, test_has_stimuli WHERE stimuli_id = id AND test_id = " + test_id + " AND url = '" + escapeSql(url) + "' AND task_name = '" + escapeSql(task_name) + "'";
            string resp = responseTo(queryToExecute);
            dynamic arrayParsed = JArray.Parse(resp);
            if(arrayParsed.Count > 0)
            {
                stimulus_id = arrayParsed[0]["id"];
            }
            return stimulus_id;
        }

        /// <summary>
        /// Links an existing stimulus to a tester with empty result paths and the given order. It
        /// returns the stimulus id when the reply is above zero, and -1 otherwise.
        /// </summary>
        private int insertStimuliForTester(int stimuli_id, string username, int ordinal_no)
        {
            int rowsAffected = 0;
            rowsAffected = Convert.ToInt32(responseTo("INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) "+
                "VALUES ('" + escapeSql(username)  + "'," + stimuli_id + ",  0, '', '',"+ordinal_no+")"));
            return rowsAffected > 0 ? stimuli_id : -1; 
        }

        /// <summary>
        /// Returns the id of the stimulus for the URL and task name, linked to the user with the
        /// given order. An existing stimulus is reused; otherwise a new one is created and linked
        /// to the test too. -1 means a step reported no success.
        /// </summary>
        public int insertOrSpliceStimuli(int test_id, string test_name, string username, string url, int ordinal_no, string task_name)
        {
            int stimuli_id = getStimuliIdByUrlAndTaskName(test_id, url, task_name);
            if (stimuli_id == -1)
            {
                // oh noes - no such stimulus exists - inserting a new dummy into database and the get its id 
                string queryToExecute = "INSERT INTO stimuli(`name`, `src_path`, `url`, `freebrowsing_generated`, `aux_stimuli_type_id`, `aux_stimuli_status_id`, `archived`) VALUES ('', '', '" + escapeSql(url) + "', 1, 0, 1, 0)";
                string resp = responseTo(queryToExecute);
                var rowsAffected = Convert.ToInt32(resp);
                if (rowsAffected > 0)
                {
                    // The new row starts with an empty name and src_path and is completed below,
                    // so its id is needed first.
                    stimuli_id = getLastStimuliId();
                    // The new stimulus is named after its own id, so id 42 gets the name '42', and
                    // it points at a placeholder image.
                    string query1 = "UPDATE stimuli SET name = '" + stimuli_id + "', src_path = 'stimuli/emptyStimulus.jpg' WHERE id = " + stimuli_id;
                    string query2 = "INSERT INTO test_has_stimuli(`test_id`, `stimuli_id`, `task_name`) VALUES (" + test_id + "," + stimuli_id + ", '" + escapeSql(task_name) + "')";
                    string query3 = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) "+
                        "VALUES ('" + escapeSql(username) + "'," + stimuli_id + ",  0, '', '',"+ ordinal_no +")";
                    // The three statements are posted in one request under query0, query1 and
                    // query2. Success is judged only from the single integer reply.
                    var formData = new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string, string>("query0", query1),
                            new KeyValuePair<string, string>("query1", query2),
                            new KeyValuePair<string, string>("query2", query3)
                        };
                    FormUrlEncodedContent content = new FormUrlEncodedContent(formData);
                    if (Convert.ToInt32(responseToMultiple(content)) > 0)
                    {
                        return stimuli_id;
                    }
                }
            } else
            {
                // yeah this stimulus already exists in database but there is no relation between tester and stimulus, so we link it 
                string queryToExecute = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) " +
                           "VALUES ('" + escapeSql(username) + "'," + stimuli_id + ",  0, '', '',"+ordinal_no+")";
                // When the link insert reports no row, control falls through to the -1 below.
                string resp = responseTo(queryToExecute);
                if (Convert.ToInt32(resp) > 0)
                {
                    return stimuli_id;
                }                
            }
            // Reached when the stimulus insert or the follow-up batch reports zero, or when
            // linking an existing stimulus fails.
            return -1;
        }
    }
}
