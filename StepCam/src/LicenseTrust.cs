/*
 * Holds the license service endpoint and the RSA public key, in .NET XML key form, that license
 * data is checked against; it declares constants only and has no logic.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
internal static class LicenseTrust
{
    internal const string Endpoint = "https://licenses.example/";
    internal const string PublicKey = "<RSAKeyValue><Modulus>1KCYbvgiATWe8cPSQCh0fDTsu8PyPgkDQt/w1Sx4WIY4TIWOGfLsaW99a+yJTaiqtiLtizIJzsP6iBnNEDPu7/ncqiscrmi2pMpNi2/P+V2N/aShuF7h01dbeeLIyXn2zWTrb+4U08Wz5iEJpIt6hoDjFnLK9dI1qvUEQjvGjXdlJ87c//kuDIfN9lp4v5wqqP0nuWFeOqAy/nVSbhirPDEZcxJesQtGSqx6HmqM7UBu+fBUa4nSOPmp1Vgq50JNktMgjFnUbi3tAj2KPmryvVCFjbciqlAG47Oqe5CxYViXI7zxdGJa8Rwk9set/zWKgVgXXJO/mfdMcJ2mUSSrTQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
