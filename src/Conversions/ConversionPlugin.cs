/*
 * Base class for a named conversion plugin: by default it reports itself enabled and accepts every
 * file, and a subclass may override either check.
 */
using System;
using elnoTo.Common;
namespace elnoTo.Conversions
{
    class ConversionPlugin
    {
        public String Name { get { return _name; } }
        private String _name = "";

        public ConversionPlugin(String name)
        {
           _name = name;
        }


        public virtual Boolean IsEnabled()
        {
            return true;            
        }

        public virtual Boolean CanConvertByFile(CachedFile file)
        {
            return true;
        }

    }
}
