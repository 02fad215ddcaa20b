/*
 * Holds a named string value tagged with a class name, Guid and SectionID. The constructor sets
 * the three strings to "None" and leaves Guid null.
 */
using System;

namespace Belnenex
{
    public class PropAttributes
    {
        public int Id { get; set; }
        public string? Guid { get; set; }
        public string? ClassName { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public int SectionID { get; set; }
        public PropAttributes()
        {
            Id = 0;
            ClassName = "None";
            Name = "None";
            Value = "None";
        }
    }
}
