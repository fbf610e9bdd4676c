/*
 * A mutable key–value pair; OpenCTISettings looks entries up by Key and logs both Key and Value.
 */
using System;
using log4net;

namespace OpenCTILibrary.Domain.Entities
{
    public class OpenCTISetting
    {
        private String key;
        private String value;

        public String Key
        {
            get { return key; }
            set { key = value; }
        }

        public String Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
