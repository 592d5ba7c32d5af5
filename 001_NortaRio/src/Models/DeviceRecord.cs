/*
 * Holds a name, a text and a number, set once by the constructor as public fields, with no checks.
 */
using System.Runtime.CompilerServices;

namespace Models
{
    class DeviceRecord
    {
        public string Name = "";
        public string Text = null;
        public uint Number = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeviceRecord(string name, string text, uint number)
        {
            Name = name;
            Number = number;
            Text = text;
        }
    }
}
