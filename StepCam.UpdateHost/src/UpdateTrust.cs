using System.Security.Cryptography;


// Pins the exact RSA public key used to verify the release feed.
internal static class UpdateTrust
{
    // The trusted RSA public key in .NET RSAParameters XML format.
    internal const string PublicKey =
        "<RSAKeyValue>"
        + "<Modulus>2NwJswGkaERazXPt0PlUfJqwUqXuspiZ3OlUkmrTKAZbFRgY5sUcEFBuTt5LQyCm"
        + "eocZ8bpQMw8859dw1NIlxEbiUwWaTxKE7ZILPcgVyHWCfqOeo9rk/YCsyhjRo4IEuEOnbkwE"
        + "HfOyudhy2QWWnokTLw01JeoWDPj/ikQttCF7iB1SQci+g4e71JmvVnxb/eYuNo9wc7a8hRES"
        + "7AgFUPDSxOyyBSTqLZdO35fhEG2fqezwojbspu5zosTvNTEwqKSciy4xNXlANZuDi0XBipdw"
        + "ltPV5jHyeS/6NhDqe/6ONGvOOsd8gKOymj8jaqdoHlPXz95oTMv7AlMHxlRRopJUH0mcerGh"
        + "r6WMcu2y9TzyAtTGm5his+Hh3+q9CVRPkD2GUc9B8TjxqlAuCVg94fjIm0Z36UY7tMTY4hCz"
        + "rlDA4uEQhiTDNe1nesWye34Zy95ycW9Sq3FnuH+DeL0Xwl3AfCpFI1LS0r7EyzQnlbmJvmEb"
        + "3PZlT61PVkopnOwh</Modulus>"
        + "<Exponent>AQAB</Exponent>"
        + "</RSAKeyValue>";

    // Production stable update feed (signed JSON envelope).
    internal const string Feed =
        "https://step-cam-updates.example/stable.json";
}
