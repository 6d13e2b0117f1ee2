/*
 * Loads a user configuration from an XML file into public fields and restores a password that was
 * stored in protected, Base64-encoded form. Load reads the file into the document itself, then
 * Deserialize pulls child element texts out of the first AppConfigData element, and then the
 * stored Ep text is unprotected into password. ProtectText produces the Ep form that UnprotectText
 * reverses, using the current Windows user's data protection scope. Any failure while reading or
 * decoding reaches the caller as a UnityException.
 */
using System.Xml;
using System.IO;
using System;
using UnityEngine;
using System.Security.Cryptography;

namespace PublishingUtility
{
    public class UserConfigData : XmlDocument
    {
        public enum ProxySettingType
        {
            SystemDefault,
            UseProxy,
            NotUseProxy
        }
        /// <summary>
        /// These defaults only last until a successful Load, because Deserialize overwrites every
        /// field except password and missing elements come back as empty strings; for example, port
        /// becomes "" rather than "0" when savePort is absent.
        /// </summary>
        public string sen_account = string.Empty;
        public string password = string.Empty;
        public string ep = string.Empty;
        public ProxySettingType proxy_setting = ProxySettingType.NotUseProxy;
        public string proxy_address = "null";
        public string port = "0";

        public UserConfigData(){}

        // Entropy is used to help encrypt the stored password
        private static byte[] entropy = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Returns true only when the file exists and was read; returns false when it is missing.
        /// Any error during reading is rethrown as a UnityException whose message starts with the
        /// path.
        /// </summary>
        public bool Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    using (XmlTextReader tr = new XmlTextReader(path))
                    {
                        try
                        {
                            tr.Read();
                            Load(tr);
                            Deserialize();
                            if (!string.IsNullOrEmpty(ep))
                            {
                                // The password is replaced only when an Ep value is stored, so an
                                // empty Ep keeps whatever password the object already held.
                                password = UnprotectText(ep);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new UnityException(string.Format("Failed to load {0}.\n\n", path) + e.Message);
                        }
                        return true;
                    }
                }
                else
                {
                    Console.WriteLine(path + " does not exist.");
                }
            }
            catch (Exception e) when (!(e is UnityException))
            {
                throw new UnityException(string.Format("Failed to load {0}.\n\n", path) + e.Message);
            }
            return false;
        }

        #region Protecting text

        public static string ProtectText(string text)
        {
            // Encrypt text:
            byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(text);
            // With CurrentUser scope, only the same Windows user account can unprotect the result,
            // so a config copied to another account fails in UnprotectText.
            byte[] secret = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(secret);
        }

        public static string UnprotectText(string text)
        {
            string resultText;

            // Decrypt text:
            try
            {
                // Malformed Base64 and data that cannot be unprotected both land in the catch
                // below, which logs the message and rethrows it as a UnityException.
                byte[] secret = Convert.FromBase64String(text);
                byte[] plainBytes = ProtectedData.Unprotect(secret, entropy, DataProtectionScope.CurrentUser);

                resultText = System.Text.Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new UnityException(e.Message);
            }

            return resultText;
        }

        #endregion

        private void Deserialize()
        {
            // Only the first AppConfigData element in the document is read. If none exists, node
            // is null and the child lookup throws, which Load reports as a failed load.
            XmlElement node = GetElementsByTagName("AppConfigData")[0] as XmlElement;
            sen_account = GetElementInnerText(node, "PsnID");
            ep = GetElementInnerText(node, "Ep");
            proxy_address = GetElementInnerText(node, "saveProxyAddress");
            port = GetElementInnerText(node, "savePort");
            // Any missing or unrecognised value, including a difference in letter case, falls
            // through to NotUseProxy.
            string proxy_setting_str = GetElementInnerText(node, "proxySetting");
            if (proxy_setting_str == "SystemDefault")
            {
                proxy_setting = ProxySettingType.SystemDefault;
            }
            else if (proxy_setting_str == "UseProxy")
            {
                proxy_setting = ProxySettingType.UseProxy;
            }
            else
            {
                proxy_setting = ProxySettingType.NotUseProxy;
            }
        }

        /// <summary>
        /// Looks only at direct element children and returns the text of the first one with the
        /// tag. Returns an empty string when no child has that tag.
        /// </summary>
        public string GetElementInnerText(XmlElement node, string tag)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement && child.Name == tag)
                {
                    return child.InnerText;
                }
            }
            return string.Empty;
        }
    }
}
