/*
 * Holds shared build and update settings as static members of one class. It has fixed constants, a
 * public key that the environment can override, and mutable fields that start empty.
 */
using System;
static class Build
{
    public const string NetworkIdentity = "26bc56cf1581bda74b7974e3a90db797e483b5f66bf027edc99349912e44dfce";
    /// <summary>
    /// This is read when the class is first initialized. If HEAVEN_UNMADE_PUBLIC_KEY is set, its
    /// value is used instead of the embedded RSA key, which is in .NET XML form.
    /// </summary>
    public static string PublicKey = Environment.GetEnvironmentVariable("HEAVEN_UNMADE_PUBLIC_KEY") ?? "<RSAKeyValue><Modulus>sjuYWIospVAqmAF+3uZN3uzyALPyvELfIdTC7mBf13oCAY0scUUpONpLBO2KpO51qPLorbjz6jxgi6O6V39WYtzlR33YJUPHNlXQCn5aPd61oJ7RlOVFJPvOwCDXIEkwzhbFXKqjqhWoLxXwKvfr/wy0GbN9IAN7poLhWRm+qWYBekFU4+JSZfsXUtLPIO44bm5XahoBWczQfA6vanN2ehyw/eIEGpuffAKxt+Ms2n0aRHacZK76A/RB0qGpg3W5PJ+/2aBKPFcYmZZohsY4qLF+M8pMTrA7p3POV4NLaceGJw2/RsIJ09gNUvPPVMtzTu3usSrrtZqE1/SWD+kP++esxQ2wfjmV/hZZ48T4/ADD/HxE76DOa7uNTJuHaDaTSCWgKEmY9v4EUwHyOZ0hXpka2aCNe30jkznDeWwVdPIuO/bV7AMIJ1xC4cWVGc4QBLmP3VuxIa3igY+/8NSaEQh9zcg5XDDCcneq6MRgL3hDyko8zdBKDSeSAZI7Pn0V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// A fixed set of --config key=value arguments.
    /// </summary>
    public const string Arguments = "--config=nakama.host=server.gamestudio.example --config=nakama.port=443 --config=nakama.use_ssl=1 --config=nakama.server_key=YOUR_SERVER_KEY";
    /// <summary>
    /// These start as null, and Bytes and Sequence start as zero, until they are assigned.
    /// </summary>
    public static string Url;
    public static string Hash;
    public static string Files;
    public static string Version;
    public static long Bytes;
    public static long Sequence;
}
