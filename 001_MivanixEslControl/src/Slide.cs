using System;
using FileHelpers;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A FileHelpers record describing one slide
    /// </summary>
    [DelimitedRecord( "," )]
    public class Slide
    {
        /// <summary>
        /// FileHelpers maps fields to columns in declaration order. For example, the line
        /// "2,10,b.png" gives Index 2, Duration 10 and Filename "b.png".
        /// </summary>
        public int Index;
        public int Duration;
        public string Filename;
    }
}
