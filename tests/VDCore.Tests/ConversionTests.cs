/*
 * Round-trips a VideoConversionProfile through BinaryFormatter while a handler from this test
 * class is subscribed to its PropertyChanged, and checks that FileFormat survives.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using VD.Core;
using Xunit;

namespace VDCore.Tests
{
    public class ConversionTests
    {
        private void OnProfileChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        [Fact]
        public void ProfileWithAListenerSerializesWithoutIt()
        {
            VideoConversionProfile profile = new VideoConversionProfile { Name = "AVI", FileFormat = "avi" };
            // ConversionTests is not marked serializable, so the round trip works only if the
            // profile's event delegate is left out of the serialized data.
            profile.PropertyChanged += OnProfileChanged;
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();

            formatter.Serialize(stream, profile);
            stream.Position = 0;

            Assert.Equal("avi", ((VideoConversionProfile)formatter.Deserialize(stream)).FileFormat);
        }
    }
}
