namespace Belrotor.PcPos.Core.Common
{
    using System;

    /// <summary>
    /// Finds an enumeration value by the text of its EnumDescription.
    /// </summary>
    public static class EnumHelpers
    {
        public static bool ParseByDescription<T>(string description, out T value) where T : struct
        {
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                if (Utility.GetEnumDescription(item) == description)
                {
                    value = item;
                    return true;
                }
            }
            value = default(T);
            return false;
        }
    }
}
