/*
 * Keeps one user account in userinfo.json and moves it between memory and disk. The password is
 * plain text in memory and is written as Base64 of bytes protected by the Windows Data Protection
 * API under the current user's scope. Loads that need the password unprotect it, and every save
 * protects it again. Saves serialise a fresh UserAccount copy, so the caller's object keeps its
 * plain password. The public methods log exceptions instead of throwing them, and AppSummary is a
 * separate holder declared alongside.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Belnenex
{
    public class UserAccount
    {
        public int Id { get; set; }
        public string? ProfilePicture { get; set; }
        public string? Name { get; set; }


        /// <summary>
        /// Plain text while in memory; only the file holds the protected Base64 form.
        /// </summary>
        public string? Password { get; set; }

        public string? Email { get; set; }
        public string? GUID { get; set; }

        public string? Token { get; set; }

        public FollowPrivacyLevel FollowPrivacy { get; set; }

        /// <summary>
        /// Returns null when the file is missing or cannot be read or parsed. If only unprotecting
        /// the password fails, the error is logged and the account is still returned, with Password
        /// holding the stored Base64 text.
        /// </summary>
        static public UserAccount? GetUserAccount()
        {
            UserAccount? userAccount = null;

            try
            {
                string fullpath = ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true);

                if (System.IO.File.Exists(fullpath))
                {
                    userAccount = Newtonsoft.Json.JsonConvert.DeserializeObject<UserAccount>(AppFile.ReadAllText(fullpath));
                    if (userAccount != null && userAccount.Password != null)
                    {
                        userAccount.Password = DecryptPassword(Convert.FromBase64String(userAccount.Password));
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Log("GetUserAccount:Error: " + ex.Message);
            }

            return userAccount;
        }

        /// <summary>
        /// Reads only the token and leaves the protected password alone, so no unprotect step runs.
        /// It returns null when the file is missing, unreadable or has no token.
        /// </summary>
        static public string? GetCurrentToken()
        {
            UserAccount? userAccount = null;
            string Token = null;
            try
            {
                string fullpath = ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true);

                if (System.IO.File.Exists(fullpath))
                {
                    userAccount = Newtonsoft.Json.JsonConvert.DeserializeObject<UserAccount>(AppFile.ReadAllText(fullpath));
                    if (userAccount != null)
                    {
                        Token = userAccount.Token;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log("GetUserAccount:Error: " + ex.Message);
            }

            return Token;
        }

        /// <summary>
        /// Rewrites the stored account with a null token and every other field kept. A stored empty
        /// password is the exception, since the instance save writes it as null.
        /// </summary>
        static public string? ClearCurrentToken()
        {
            UserAccount? userAccount = null;
            string Token = null;
            try
            {
                string fullpath = ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true);

                if (System.IO.File.Exists(fullpath))
                {
                    // The password is still in its protected form here, so it is unprotected
                    // before SaveUserAccount protects it again.
                    userAccount = Newtonsoft.Json.JsonConvert.DeserializeObject<UserAccount>(AppFile.ReadAllText(fullpath));
                    if (userAccount != null)
                    {
                        userAccount.Token = null;
                        if (userAccount.Password != null)
                        {
                            userAccount.Password = DecryptPassword(Convert.FromBase64String(userAccount.Password));
                        }
                        userAccount.SaveUserAccount();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log("GetUserAccount:Error: " + ex.Message);
            }

            return Token;
        }

        /// <summary>
        /// Serialises a copy of userAccount over the whole file. A non-null password is protected
        /// even when it is empty, unlike the instance overload, which skips empty ones. If
        /// protecting or writing throws, it logs and returns false.
        /// </summary>
        static public bool SaveUserAccount(UserAccount userAccount)
        {
            bool bRetVal = false;
            try
            {
                UserAccount newUserAccount = new UserAccount();
                newUserAccount.Id = userAccount.Id;
                newUserAccount.Name = userAccount.Name;
                newUserAccount.Email = userAccount.Email;
                newUserAccount.GUID = userAccount.GUID;
                newUserAccount.Token = userAccount.Token;
                newUserAccount.ProfilePicture = userAccount.ProfilePicture;
                if (userAccount.Password != null)
                {
                    newUserAccount.Password = Convert.ToBase64String(EncryptPassword(userAccount.Password));
                }
                newUserAccount.FollowPrivacy = userAccount.FollowPrivacy;

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(newUserAccount);
                AppFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true), json);

                bRetVal = true;
            }
            catch (Exception ex)
            {
                Logger.Log("SaveUserAccount:Error: " + ex.Message);
            }

            return bRetVal;
        }

        /// <summary>
        /// Does the same write as the static overload but from this instance. A null or empty
        /// Password is saved as null.
        /// </summary>
        public bool SaveUserAccount()
        {
            bool bRetVal = false;
            try
            {
                UserAccount userAccount = new UserAccount();
                userAccount.Id = Id;
                userAccount.Name = Name;
                userAccount.Email = Email;
                userAccount.GUID = GUID;
                userAccount.Token = Token;
                userAccount.ProfilePicture = ProfilePicture;
                userAccount.FollowPrivacy = FollowPrivacy;
                if(string.IsNullOrEmpty(Password) == false)
                { 
                    userAccount.Password = Convert.ToBase64String(EncryptPassword(Password));
                }

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(userAccount);
                AppFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true), json);

                bRetVal = true;
            }
            catch(Exception ex)
            {
                Logger.Log("SaveUserAccount:Error: " + ex.Message);
            }

            return bRetVal;
        }

        /// <summary>
        /// Deletes the stored account. File.Delete does not throw when the file is already gone, so
        /// that case also returns true.
        /// </summary>
        public bool ClearUserAccount()
        {
            bool bRetVal = false;
            try
            {
                System.IO.File.Delete(ProcessUtils.GetFullyQualifiedFileName("userinfo.json", true));
                bRetVal = true;
            }
            catch (Exception ex)
            {
                Logger.Log("SaveUserAccount:Error: " + ex.Message);
            }

            return bRetVal;
        }



        /// <summary>
        /// Reverses EncryptPassword. The bytes must come from Protect with the same null entropy
        /// and CurrentUser scope under the same Windows user; otherwise Unprotect throws a
        /// CryptographicException, which the callers here catch and log.
        /// </summary>
        private static string DecryptPassword(byte[] encryptedData)
        {
            // Decrypt the data
            byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);

            // Convert the decrypted bytes to a string
            return Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Protects the password's UTF-8 bytes with no extra entropy under CurrentUser scope;
        /// callers Base64-encode the result for the JSON file.
        /// </summary>
        private static byte[] EncryptPassword(string plainText)
        {
            // Encrypt the plaintext using the Data Protection provider
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
        }
    }
    /// <summary>
    /// Holds durations and sample lists for one app. The constructor sets both names to "None",
    /// ProcessName to empty and every list to empty, so values can be appended directly.
    /// </summary>
    public class AppSummary
    {
        public string Name;
        public string ProcessName;
        public string FriendlyName;
        public int DurationToday;
        public int Duration30Day;
        public int Sessions;
        public List<int> FPS;
        public List<int> Latency;
        public List<int> Memory;
        public List<int> CPU;
        public List<int> GPU;
        public List<int> Signal;


        public AppSummary()
        {
            this.Name = "None"; 
            this.FriendlyName = "None";
            this.DurationToday = 0;
            this.Duration30Day = 0;
            this.Sessions = 0;
            this.FPS = new List<int>();
            this.Latency = new List<int>();
            this.Memory = new List<int>();
            this.CPU = new List<int>();
            this.GPU = new List<int>();
            this.Signal = new List<int>();
            this.ProcessName = "";
        }
    }

}
