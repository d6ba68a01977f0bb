using System;

namespace MIROVIA.Core
{
    /// <summary>
    /// Marks a property shared by every language version of a record.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LocalizationAttribute : Attribute { }
}
