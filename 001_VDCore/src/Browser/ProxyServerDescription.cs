/*
 * Holds a proxy host and port, either set through properties or parsed from a "host:port" string,
 * and formats them back the same way. Enabled is only stored here and is not read by any of this
 * code.
 */
using System;

namespace VD.Core.Browser
{
    using NLog;

    public class ProxyServerDescription
    {
        const char PORT_SPLITTER = ':';

        public string Address { get; set; }

        public int Port { get; set; }


        public bool Enabled { get; set; }

        public ProxyServerDescription()
        {

        }

        public ProxyServerDescription(string fullAddress)
        {

            logger.Trace(
                string.Format("Init ProxyServerDescription fullAddress={0}", fullAddress));

            // Null or empty input skips parsing, so Address stays null and Port stays 0.
            if (!string.IsNullOrEmpty(fullAddress))
            {
                string address;
                int port;
                ParseAddress(fullAddress, out address, out port);
                Address = address;
                Port = port;
            }

        }

        #region private methods
        private void ParseAddress(string location, out string address, out int port)
        {
            int splitPos = location.LastIndexOf(PORT_SPLITTER);

            if (splitPos > 0)
            {
                if (splitPos < location.Length)
                {

                    string portStr = location.Substring(splitPos + 1);

                    address = location.Substring(0, splitPos);

                    int.TryParse(portStr, out port);
                }
                else
                {
                    port = 0;
                    address = location;
                }
            }
            else
            {
                port = 0;
                address = location;
            }


        }
        #endregion

        /// <summary>
        /// Omits the port when it is 0 or negative, so an address parsed without a port prints back
        /// unchanged.
        /// </summary>
        public override string ToString()
        {
            if (Port > 0)
                return string.Format("{0}{1}{2}",Address, PORT_SPLITTER, Port );
            else
                return Address;
        }
        static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
