using System;
using System.Reflection;

namespace System.Reflection
{
  #region Additional Assembly Attributes

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal class AssemblyKeyValueAttribute : Attribute
  {
    public AssemblyKeyValueAttribute(string key, string value)
    {
    }
  }

  #endregion
}
