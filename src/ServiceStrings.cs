/*
 * Two shared text fields, both starting empty, with no other logic.
 */
using Microsoft.Win32;

namespace elnoTo

{
    static class ServiceStrings
    {
        public static string SharedTextA = "";
        public static string SharedTextB = "";
    }

}
