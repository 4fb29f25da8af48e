using System;

namespace ASCOM
{
    /// <summary>
    /// The name under which the drivers' COM local server shows a served class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServedClassNameAttribute : Attribute
    {
        public ServedClassNameAttribute(string servedClassName)
        {
            DisplayName = servedClassName;
        }

        public string DisplayName { get; private set; }
    }
}
