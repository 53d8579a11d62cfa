/*
 * Keeps integration settings in a string-keyed dictionary of objects on a WPF UserControl and
 * persists them through IXmlSerializable as one encrypted, BinHex-encoded element. WriteXml
 * serializes the dictionary with XmlSerializer, encrypts the bytes with EncryptionHelper and
 * writes them as hex text. ReadXml reverses those steps and replaces the whole dictionary.
 * GetParameter and SetParameter work on that same dictionary, so their changes are what the next
 * write persists. Subclasses supply the name, logo path and SyncState behaviour; the base returns
 * empty strings and does nothing.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using VD.Core.Common;
using System.Windows.Controls;
using System.IO;
using System.Security.Cryptography;
using VD.Core.ErrorManagement;

namespace VD.Core.Integration
{
    public class CommonIntegrationOption : UserControl, IXmlSerializable
    {
        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced only through the protected setter, by subclasses or by a successful ReadXml, so
        /// code must not keep an old reference to it.
        /// </summary>
        SerializableDictionary<string, object> itegrationSettings = new SerializableDictionary<string, object>();

        public SerializableDictionary<string, object> ItegrationSettings
        {
            get { return itegrationSettings; }
            protected set { itegrationSettings = value; }
        }

        public CommonIntegrationOption() { }
        /// <summary>
        /// The given dictionary is stored by reference, so SetParameter edits the caller's
        /// dictionary until a ReadXml swaps it out.
        /// </summary>
        public CommonIntegrationOption(SerializableDictionary<string, object> itegrationSettings)
        {
            this.itegrationSettings = itegrationSettings;
        }

        /// <summary>
        /// An absent key yields default(T), such as 0 for int or null for string. A present value
        /// is cast with (T), which unboxes exactly, so an int stored and read as long throws
        /// InvalidCastException.
        /// </summary>
        public T GetParameter<T>(string parameterName)
        {
            logger.Trace("GetParameter<T>");

            if (ItegrationSettings.ContainsKey(parameterName))
            {
                return (T)ItegrationSettings[parameterName];
            }
            else
            {
                return default(T);
            }
        }

        /// <summary>
        /// A null value means delete: an existing key is removed and an absent key is not added, so
        /// this method never stores null.
        /// </summary>
        public void SetParameter(string parameterName, object parameterValue)
        {
            logger.Trace("SetParameter");

            if (ItegrationSettings.ContainsKey(parameterName))
            {
                if (parameterValue != null)
                {
                    ItegrationSettings[parameterName] = parameterValue;
                }
                else
                {
                    ItegrationSettings.Remove(parameterName);
                }
            }
            else
            {
                if (parameterValue != null)
                {
                    ItegrationSettings.Add(parameterName, parameterValue);
                }
            }
        }

        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            logger.Trace("GetSchema");

            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            logger.Trace("ReadXml");

            try
            {
                // The encrypted payload is read in chunks until the element ends; the buffer
                // doubles whenever it is full, so a payload of any size is read whole.
                byte[] encrBytes = new byte[16384];
                int encrBytesLength = 0, read;
                while ((read = reader.ReadElementContentAsBinHex(encrBytes, encrBytesLength, encrBytes.Length - encrBytesLength)) > 0)
                {
                    encrBytesLength += read;
                    // For example, once 16384 bytes fill the first buffer it grows to 32768, and
                    // the next call may fill the remaining 16384. The tail past encrBytesLength
                    // stays unused, which is why only that count goes to Decrypt.
                    if (encrBytesLength == encrBytes.Length)
                        Array.Resize(ref encrBytes, encrBytes.Length * 2);
                }
                // An empty element leaves the current settings untouched. Any failure below is
                // reported and keeps the previous settings.
                if (encrBytesLength > 0)
                {
                    EncryptionHelper enc = new EncryptionHelper();
                    MemoryStream decr = new MemoryStream(enc.Decrypt(encrBytes, encrBytesLength));
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(ItegrationSettings.GetType());
                        // The result replaces the dictionary reference rather than merging into
                        // it, so keys absent from the stored data are gone after a read.
                        ItegrationSettings = (SerializableDictionary<string, object>)serializer.Deserialize(decr);
                    }
                    finally
                    {
                        decr.Close();
                        decr.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so callers of ReadXml learn of a failure only
                // through the NLog trace and the Critical entry in the application log.
                logger.TraceException("ReadXml", e);
                ErrorManagement.LogManager.Instance.Add(new LogItem
                {
                    Type = LogItemType.Critical,
                    Exception = e,
                    Occured = DateTime.Now,
                    Description = "Read integration options error"
                });
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            logger.Trace("WriteXml");

            MemoryStream ms = new MemoryStream();
            try
            {
                XmlSerializer serializer = new XmlSerializer(ItegrationSettings.GetType());
                serializer.Serialize(ms, ItegrationSettings);

                EncryptionHelper enc = new EncryptionHelper();
                ms.Flush();
                MemoryStream encr = new MemoryStream();
                // GetBuffer returns the whole internal buffer, including unused capacity past the
                // serialized XML, so only its first ms.Length bytes are encrypted.
                enc.Encrypt(ms.GetBuffer(), ms.Length, encr);
                // The whole ciphertext is written. ToArray holds exactly the written bytes, and it
                // still works after Encrypt has closed encr.
                byte[] encrBytes = encr.ToArray();
                writer.WriteBinHex(encrBytes, 0, encrBytes.Length);
            }
            catch (Exception exc)
            {
                // On any failure nothing is written inside the element, and ReadXml later treats
                // an empty element by leaving its settings unchanged.
                logger.DebugException("Write integration options error", exc);
                ErrorManagement.LogManager.Instance.Add(new LogItem
                {
                    Type = LogItemType.Critical,
                    Exception = exc,
                    Occured = DateTime.Now,
                    Description = "Write integration options error"
                });
            }
            finally
            {
                ms.Close();
                ms.Dispose();
            }
        }

        /// <summary>
        /// Returns the length without trailing zero bytes, walking back from the end. {5,0,7,0,0}
        /// gives 3, an all-zero or empty array gives 0, and zeros before the last non-zero byte are
        /// kept.
        /// </summary>
        public int GetByteArrayLength(byte[] byteArray)
        {
            int length = byteArray.Length;
            for (int i = byteArray.Length - 1; i >= 0 && byteArray[i] == 0; i--)
                length = i;
            return length;
        }
        #endregion

        public virtual string LogoFilePath
        {
            get { return string.Empty; }
        }

        public virtual string IntegrationName
        {
            get { return string.Empty; }
        }

        public virtual void SyncState()
        {
        }
    }
}
