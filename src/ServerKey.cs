/*
 * Holds three string constants: a server base URL, a key identifier and the public half of an RSA
 * key as XML with its modulus and exponent.
 */
namespace Podgotvitelyat
{
  internal static class ServerKey
  {
    public const string Url = "https://updates.example";
    /// <summary>
    /// Kept as a separate constant next to the key XML, so the identifier can be read without
    /// parsing the key.
    /// </summary>
    public const string KeyId = "0d353697026690af";
    // публичната част на ключа, RSA.ToXmlString(false)
    public const string PublicXml = "<RSAKeyValue><Modulus>uKyWaVH9qPWITMs7ZO534UJAJYGKzzq0yvQ54t5mED0vsxMPALJc1pnPMrKMMTSlCWgR2t676eoKHwi+IDgutCsW9g5h3fjwNygn0eVMBMarQJzwqTIykwzNGkCbk6FWDIbAVpqvzqWf9nYVHSotHFm3DN/s5xst+YtFKvSxWtoiDYXDVfCa4gn7/vMBRBqOKehB9XnlnzQc3LxsKWgwY1gcF+hOKtfB6BtwCV8XzlYgyqF72fjGJLZo20iVJxLQwuQXtguHwStXm8YCcu52f8w30BUyIkksAKXwKm/wo2R2ybOoCv3xil1boZoZUvJe4tfZr52g52FA/lClHj/2dDjF/aksuRj9Shtg/ICrGdl5r7Zvu5QY0sfkIV2qFjQbFtTV1nYVILAXYVS6GlDT1zrTxGy1wfPWdA2dDh22+QunP7ptY5ImXbWeaXn4Z472NkWDqeC38IuYtzfzU5jdJdEViUffXFgTdg83d4+ERkuF9cTj3RszQVCv2DhIunVn</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  }
}
