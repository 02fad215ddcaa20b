/*
 * Name/value attribute record tied to a ClassName and SectionID. The constructor fills three
 * strings with "None", while Guid stays null and SectionID stays 0.
 */
using System;

namespace EvneZoService
{
    public class PropAttributes
    {
            public int Id { get; set; }
            public string Guid { get; set; }
            public string ClassName { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }  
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
