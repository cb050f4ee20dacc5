namespace Podgotvitelyat
{
  /// <summary>
  /// Заместител на src/ServerKey.cs за сборката с -p:Stubs=true: адресът на сървъра-заместител
  /// (stubs/UpdateServer.cs) на тази машина и публичната част на неговия собствен ключ
  /// (частната е в stubs/server-key.xml). Истинската сборка вярва само на ключа в src/.
  /// </summary>
  internal static class ServerKey
  {
    public const string Url = "http://127.0.0.1:8765";
    public const string KeyId = "bda6c26cf4fbdb21";
    public const string PublicXml = "<RSAKeyValue><Modulus>qdojjPGs/kLWXX6hN5Cew7WmeWn3tY5auxnkxh1TKFAJc/Na4c1qig6iN1PSSFXJsdKNPkw+v1kgdGeZt1RiQTYJt0AaPOmEM6p/XTYH2EiFf/ibYNCnLVguQ/Rnw3RDALgpg5gOGZwn/m7NNkH1dELPvofQVFl8Wk351ZEh3Q81u21tQEXb1Rm0ZPLmd2UY2pKdo0nQEIq18xZHfRA3Av2dm6GCjUlFxCYMIrBa3mCNkL/X8H/BdkUG6BM/a/IMqjQsgBU1DUkD4ivZ1c1feHDyLKphdTDnEN/ihixWk5Q1r4v7Yz3ulw2i0H19Sgymzde8LUyZTVl4CIQLclBLPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  }
}
