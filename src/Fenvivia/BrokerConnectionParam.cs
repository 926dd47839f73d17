/*
 * Keeps the broker connection settings and round-trips them through a registry subkey under
 * HKEY_CURRENT_USER. Load fills a fresh instance, keeping a field's default where the password
 * value or the whole key is absent. Save writes every field back, creating the subkey when needed.
 * The password is stored as a DPAPI blob bound to the current Windows user.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Fenvivia
{
    /// <summary>
    /// 券商連線參數: 券商名稱(已註冊的 BrokerConnectionCreater), 主機 address:port, 帳號, 密碼, 其他參數
    /// 存在 HKEY_CURRENT_USER\CommonRegKey\Connection; 密碼以目前使用者的 DPAPI 加密保存 (讀取時也接受未加密的字串)
    /// </summary>
    [Serializable]
    public class BrokerConnectionParam
    {
        public const string RegSubKey = "Connection";

        public string BrokerName = "模擬交易";
        public string Host = string.Empty;
        public string UserID = string.Empty;
        public string PassWD = string.Empty;
        public string OtherParam1 = string.Empty;

        public static BrokerConnectionParam Load(string commonRegKey)
        {
            BrokerConnectionParam p = new BrokerConnectionParam();
            // OpenSubKey gives null when the subkey is missing, which the password read checks for
            // explicitly.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(commonRegKey + "\\" + RegSubKey))
            {
                p.BrokerName = RegValue.Get(key, "BrokerName", p.BrokerName);
                p.Host = RegValue.Get(key, "Host", p.Host);
                p.UserID = RegValue.Get(key, "UserID", p.UserID);
                // Save writes the password as a byte array (REG_BINARY), so this cast yields the
                // protected bytes; a string value yields null and is read as plain text instead.
                byte[] passwd = key == null ? null : key.GetValue("PassWD") as byte[];
                p.PassWD = passwd == null ? RegValue.Get(key, "PassWD", p.PassWD)
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(passwd, null, DataProtectionScope.CurrentUser));
                p.OtherParam1 = RegValue.Get(key, "OtherParam1", p.OtherParam1);
            }
            return p;
        }

        public void Save(string commonRegKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(commonRegKey + "\\" + RegSubKey))
            {
                // Null fields are written as empty strings because RegistryKey.SetValue throws on
                // a null value.
                key.SetValue("BrokerName", BrokerName ?? string.Empty);
                key.SetValue("Host", Host ?? string.Empty);
                key.SetValue("UserID", UserID ?? string.Empty);
                key.SetValue("PassWD", ProtectedData.Protect(Encoding.UTF8.GetBytes(PassWD ?? string.Empty), null, DataProtectionScope.CurrentUser));
                key.SetValue("OtherParam1", OtherParam1 ?? string.Empty);
            }
        }
    }
}
