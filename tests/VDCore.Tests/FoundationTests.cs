/*
 * Round-trips the program's core data through its own storage. FeedsManager and MessageManager
 * save to files under the temporary root; after Forget drops each singleton, a fresh Instance must
 * load the same values. EncryptionHelper must decrypt what it encrypted, the text helpers must
 * cut, clean and convert strings, and SerializableDictionary must keep each value's runtime type
 * through XmlSerializer. The constructor runs for every test and forces TestData's folder
 * redirection before any manager works out its file location.
 */
using System;
using System.IO;
using BindingFlags = System.Reflection.BindingFlags;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VD.Core;
using VD.Core.Common;
using VD.Core.Feeds;
using Xunit;

namespace VDCore.Tests
{
    public class FoundationTests
    {
        public FoundationTests()
        {
            Assert.NotNull(TestData.Root);
        }

        private static void Forget<T>()
        {
            // Clears the private static instance field by reflection, so the next Instance access
            // builds a new object that has to read the saved file; GetField returns null, and this
            // line throws, if the type has no such field.
            typeof(T).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void FeedsAreSavedToFeedsXmlAndLoadedBack()
        {
            FeedsManager.Instance.FeedDescriptions.Add(new FeedDescription
            {
                Name = "News",
                Location = new ResourceLocation("http://feeds.example/news.rss") { Referer = "http://feeds.example/" },
                AutoDownload = true,
                DownloadSince = new DateTime(2011, 5, 1)
            });
            FeedsManager.Instance.Save();
            // The settings file must exist and lie under the temporary root, not in the real
            // profile.
            Assert.True(File.Exists(FeedsManager.FeedsSettingsLocation));
            Assert.StartsWith(TestData.Root, FeedsManager.FeedsSettingsLocation);

            Forget<FeedsManager>();
            // Assert.Single also fails if the reloaded list holds any number of feeds other than
            // one.
            FeedDescription feed = Assert.Single(FeedsManager.Instance.FeedDescriptions);
            Assert.Equal("News", feed.Name);
            Assert.Equal("http://feeds.example/news.rss", feed.Location.URL);
            Assert.Equal("http://feeds.example/", feed.Location.Referer);
            Assert.True(feed.AutoDownload);
            Assert.Equal(new DateTime(2011, 5, 1), feed.DownloadSince);
        }

        [Fact]
        public void MessagesAreSavedToMessagesXmlAndLoadedBack()
        {
            DateTime shown = new DateTime(2011, 6, 2, 10, 30, 0);
            MessageManager.Instance.Messages.Add(shown);
            MessageManager.Instance.LastMessageDisplayTime = shown;
            MessageManager.Instance.Save();

            Forget<MessageManager>();
            Assert.Equal(shown, Assert.Single(MessageManager.Instance.Messages));
            Assert.Equal(shown, MessageManager.Instance.LastMessageDisplayTime);
        }

        [Fact]
        public void EncryptedDataDecryptsBackAndCutDataFails()
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes("<settings>secret value</settings>");
            MemoryStream encrypted = new MemoryStream();
            new EncryptionHelper().Encrypt(data, encrypted);
            byte[] cipher = encrypted.ToArray();
            Assert.NotEqual(data, cipher);

            Assert.Equal(data, new EncryptionHelper().Decrypt(cipher, cipher.Length));
            Assert.Equal("<settings>secret value</settings>", new EncryptionHelper().Decrypt(new MemoryStream(cipher)));
            // Dropping the last five bytes must make decryption throw rather than return partial
            // plaintext.
            Assert.ThrowsAny<Exception>(() => new EncryptionHelper().Decrypt(cipher, cipher.Length - 5));
        }

        [Fact]
        public void FileNameKeepsDecodedEntitiesAndBlanksForbiddenCharacters()
        {
            // Entities are decoded (&amp; to &, &#8217; to ’, &copy; to ©), while the slash, which
            // file names forbid, becomes a space.
            Assert.Equal("Tom & Jerry Part 1 it’s ©", "Tom &amp; Jerry/Part 1 it&#8217;s &copy;".FormatFileName());
            Assert.Equal("a b c", ("a" + Path.GetInvalidFileNameChars()[0] + "b/c").FormatFileName());
            // Null gives an empty string rather than an exception.
            Assert.Equal(string.Empty, ((string)null).FormatFileName());
        }

        [Fact]
        public void TextIsCutBetweenMarkersAndMissingMarkersGiveEmptyText()
        {
            Assert.Equal("utf-8", TextUtil.JustAfter("text/html; charset=utf-8", "charset=", ";"));
            // With two title pairs, the text between the first start marker and its end marker is
            // returned.
            Assert.Equal("Title", TextUtil.JustAfter("<title>Title</title><title>x</title>", "<title>", "</title>"));
            Assert.Equal(string.Empty, TextUtil.JustAfter(null, "charset=", ";"));
            Assert.Equal(string.Empty, TextUtil.JustAfter("no marker here", "<title>"));
            Assert.Equal("Clip", TextUtil.JustBefore("Clip - Buzznet", " - Buzznet"));
            // When the marker is missing, JustBefore returns the whole text, while JustAfter in
            // the same case returns an empty string.
            Assert.Equal("Clip", TextUtil.JustBefore("Clip", " - Buzznet"));
            Assert.Equal("https://www.youtube.com", TextUtil.GetDomain("https://www.youtube.com/watch?v=abc"));
            // Tags are dropped, br becomes a newline, the double space collapses to one and &amp;
            // is decoded.
            Assert.Equal("Sorry\nyou must be 18 & over", TextUtil.HtmlToText("<b>Sorry</b><br/>you must be  18 &amp; over"));
        }

        [Fact]
        public void DictionaryValuesComeBackWithTheirRuntimeTypes()
        {
            var dictionary = new SerializableDictionary<string, object>();
            dictionary.Add("PostMyActivity", true);
            dictionary.Add("AccessToken", "token");
            dictionary.Add("Option", new ShortReadOption { Value = "kept" });
            // Count comes after Option, so it is read back correctly only if the dictionary
            // resumes from wherever ShortReadOption leaves the reader.
            dictionary.Add("Count", 3);

            var serializer = new XmlSerializer(typeof(SerializableDictionary<string, object>));
            StringWriter xml = new StringWriter();
            serializer.Serialize(xml, dictionary);
            var read = (SerializableDictionary<string, object>)serializer.Deserialize(new StringReader(xml.ToString()));

            Assert.Equal(true, read["PostMyActivity"]);
            Assert.Equal("token", read["AccessToken"]);
            Assert.Equal("kept", Assert.IsType<ShortReadOption>(read["Option"]).Value);
            Assert.Equal(3, read["Count"]);

            xml = new StringWriter();
            serializer.Serialize(xml, new SerializableDictionary<string, object>());
            Assert.Empty((SerializableDictionary<string, object>)serializer.Deserialize(new StringReader(xml.ToString())));
        }

        /// <summary>
        /// Reads its element with a single call, so the reader is left on the end element.
        /// </summary>
        public class ShortReadOption : IXmlSerializable
        {
            public string Value;

            public XmlSchema GetSchema()
            {
                // No schema is given, the usual return for IXmlSerializable.
                return null;
            }

            public void ReadXml(XmlReader reader)
            {
                byte[] buffer = new byte[64];
                // One call into a 64-byte buffer: "kept" is written as 8 hex digits and read back
                // as 4 bytes, so length is 4; a value longer than 64 bytes would need more calls.
                int length = reader.ReadElementContentAsBinHex(buffer, 0, buffer.Length);
                Value = System.Text.Encoding.ASCII.GetString(buffer, 0, length);
            }

            public void WriteXml(XmlWriter writer)
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Value);
                writer.WriteBinHex(bytes, 0, bytes.Length);
            }
        }
    }
}
