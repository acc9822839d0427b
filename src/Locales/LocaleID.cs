namespace Locales
{
    using System;

    /// <summary>
    /// Enum of Predefined Locale Codes, Microsoft .NET Framework Default Codes
    /// </summary>
    public enum LocaleID
    {
        _Default_ = 0,
        /// <summary>
        /// Values are Windows LCIDs. The low 10 bits hold the primary language and the next 6 bits
        /// hold the sublanguage, so English_Britain 0x0809 is language 0x09 with sublanguage 2.
        /// </summary>
        Afrikaans = 0x0436,
        Albanian = 0x041C,
        Arabic_Saudi_Arabia = 0x0401,
        Arabic_Iraq = 0x0801,
        Arabic_Egypt = 0x0C01,
        Arabic_Libya = 0x1001,
        Arabic_Algeria = 0x1401,
        Arabic_Morocco = 0x1801,
        Arabic_Tunisia = 0x1C01,
        Arabic_Oman = 0x2001,
        Arabic_Yemen = 0x2401,
        Arabic_Syria = 0x2801,
        Arabic_Jordan = 0x2C01,
        Arabic_Lebanon = 0x3001,
        Arabic_Kuwait = 0x3401,
        Arabic_United_Arab_Emirates = 0x3801,
        Arabic_Bahrain = 0x3C01,
        Arabic_Qatar = 0x4001,
        Basque = 0x042D,
        Byelorussian = 0x0423,
        Bulgarian = 0x0402,
        Catalan = 0x0403,
        Chinese_Taiwan = 0x0404,
        Chinese_Peoples_Republic_of_China = 0x0804,
        Chinese_Singapore = 0x1004,
        Croatia = 0x041A,
        Czech = 0x0405,
        Danish = 0x0406,
        Dutch_Standard = 0x0413,
        Dutch_Belgium = 0x0813,
        English_United_States = 0x0409,
        English_Britain = 0x0809,
        English_Canada = 0x1009,
        English_New_Zealand = 0x1409,
        English_Australia = 0x0C09,
        English_Ireland = 0x1809,
        English_South_Africa = 0x1C09,
        English_Carribean = 0x2409,
        English_Jamaican = 0x2009,
        Estonian = 0x0425,
        Faeroese = 0x0438,
        Farsi = 0x0429,
        Finnish = 0x040B,
        French_Standard = 0x040C,
        French_Belgium = 0x080C,
        French_Switzerland = 0x100C,
        French_Canada = 0x0C0C,
        French_Luxembourg = 0x140C,
        /// <summary>
        /// Bits 16 to 19 carry a sort ID, so 0x10437 is locale 0x0437 with sort ID 1.
        /// </summary>
        Georgian_Modern_Sort = 0x10437,
        German_PhoneBook_Sort = 0x10407,
        German_Standard = 0x0407,
        German_Switzerland = 0x0807,
        German_Austria = 0x0C07,
        German_Luxembourg = 0x1007,
        German_Liechtenstein = 0x1407,
        Greek = 0x0408,
        Hebrew = 0x040D,
        Hindi = 0x0439,
        Hungarian = 0x040E,
        Icelandic = 0x040F,
        Indonesian = 0x0421,
        Italian = 0x0410,
        Italian_Switzerland = 0x0810,
        Japanese = 0x0411,
        Japanese_Unicode = 0x10411,
        Korean_Extended_Wansung = 0x0412,
        /// <summary>
        /// Same value as Korean_Extended_Wansung, so the two compare equal and Enum.ToString may
        /// return either name.
        /// </summary>
        Korean = 0x0412,
        Latvian = 0x0426,
        Lithuanian = 0x0427,
        /// <summary>
        /// Same value as Albanian, so the two compare equal.
        /// </summary>
        Macedonian_Former_Yugoslav_Republic_of_Macedonia = 0x041C,
        Norwegian_Bokmal = 0x0414,
        Norwegian_Nynorsk = 0x0814,
        Polish = 0x0415,
        Portuguese_Portugal = 0x0816,
        Portuguese_Brazil = 0x0416,
        Romanian = 0x0418,
        Russian = 0x0419,
        Serbian_Latin = 0x081A,
        Serbian_Cyrillic = 0x0C1A,
        Slovak = 0x041B,
        Slovenian = 0x0424,
        Spanish_Mexico = 0x080A,
        Spanish_Traditional_Sort = 0x040A,
        Spanish_Modern_Sort = 0x0C0A,
        Spanish_Guatemala = 0x100A,
        Spanish_Costa_Rica = 0x140A,
        Spanish_Panama = 0x180A,
        Spanish_Dominican_Republic = 0x1C0A,
        Spanish_Venezuela = 0x200A,
        Spanish_Colombia = 0x240A,
        Spanish_Peru = 0x280A,
        Spanish_Argentina = 0x2C0A,
        Spanish_Ecuador = 0x300A,
        Spanish_Chile = 0x340A,
        Spanish_Uruguay = 0x380A,
        Spanish_Paraguay = 0x3C0A,
        Spanish_Bolivia = 0x400A,
        Swedish = 0x041D,
        Thai = 0x041E,
        Turkish = 0x041F,
        Ukrainian = 0x0422,
        Urdu = 0x0420,
        Vietnamese = 0x042A,
    }
}
