/*
 * Converts an enum value to another enum type by name. Both types must be enums or
 * ArgumentException is thrown, and a name that T does not define makes Enum.Parse throw.
 */
using System;

namespace JalroTix.Framework.Interactivity.Extensions
{
  // ReSharper disable once UnusedMember.Global
  public static class  EnumExtensions
  {
    public static T ConvertTo<T>(this object value) where T : struct, IConvertible
    {
      if (!value.GetType().IsEnum)
      {
        throw new ArgumentException("Source type is not enum");
      }

      if (!typeof(T).IsEnum)
      {
        throw new ArgumentException("Destination type is not enum");
      }

      return (T)Enum.Parse(typeof(T), value.ToString());
    }
  }
}
