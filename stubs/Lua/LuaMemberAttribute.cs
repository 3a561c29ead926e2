// Stand-in for the outside Lua serializer library: names the Lua key that a property or field is read from.
using System;

namespace Lua
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class LuaMemberAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
