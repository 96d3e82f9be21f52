using System;

namespace DataLayer.Expressions
{
    /// <summary>
    /// Possible Return Types for the Data Layer's new Expression Language.
    /// </summary>
    public enum HEATExpressionType : uint
    {
        // WARNING WARNING WARNING !!!
        // This is a flags based enum - do NOT add items
        // w/o using the next higher power of 2

        Error = 0x000,
        Number = 0x001,
        Currency = 0x002,
        Text = 0x004,
        Boolean = 0x008,
        Date = 0x010,
        Time = 0x020,
        DateTime = 0x040,
        DateTimeInterval = 0x080,
        Null = 0x100,
        List = 0x200,
        RegularExpression = 0x400,
        BusinessObject = 0x800,
        Default = 0x1000,
        Guid = 0x2000,
        Integer = Number,
        String = Text,
        /// <summary>
        /// 0x2FFF sets Number through BusinessObject (0x001 to 0x800) and Guid (0x2000), but not
        /// Default (0x1000).
        /// </summary>
        Any = 0x2FFF
    }
}
