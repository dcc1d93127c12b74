/*
 * Attribute carrying an optional name, group and two format strings; each property stays null
 * unless set where applied.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Diagnostic
{
    public class DiagnosticSingleValueAttribute : Attribute
    {
        public DiagnosticSingleValueAttribute()
        {
        }

        public string FormatSpecifer { get; set; }
        public string AlternateFormatSpecifier { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
    }
}
