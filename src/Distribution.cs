/*
 * Supplies the two compile-time constants that Program hands to DownloaderWindow at startup: the
 * server address and an RSA public key.
 */
namespace Zalroren.Downloader
{
    internal static class Distribution
    {
        public const string Endpoint = "https://files.example";
        /// <summary>
        /// RSA public key in .NET XML form, holding only a modulus and exponent, so it carries no
        /// private part; changing it needs a rebuild.
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>pR66dbgpx1zk1NdlJGcBscOacs3LVEUmGT+9mlStoIAS0oQFaM3s032OHhz1JjL9wZMmxNgLpwZPxedGGGwyOSDPGYt08TPiujeyQgixVys/UHkCB+7FzAiVfm29ZiKyr/RFfrjzZCxbt0D+a7cKbKCw2CZQIyKc9oVHK3dcWbLQiWZdQK2+elfSMYskYv0mIN5Qo7d63ALglQLHiGVCq9wR1CVhmus3rcad8spyA5fTKbdoT+NFWteJsgttGN3Arm6NaeEnoHd6VjObOb4ghZUp/u6vUDaHhhXFU8VpwexxsabSmW1XvAzIjVPnpfI87Dyod9OZ7i1RSiHFkOTD25rnkIYs9MsHSu+uauEIckeI4h1OFGJkHhzM+XGAavY7TJFrWKDIGJLc0CglynT405d7ffex0zTTnTs5jUpKrZvcRiQ53q0Z9up+Dr17oaQizr7LXNVWrnhfrTnqy3PPbTYHkq7N6nfRNltr3DjsFNfT5/zYQW+ceuBXY4pZ+L0x</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
