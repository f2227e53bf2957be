/*
 * Base event-args for terminal results whose constructor resets members through reflection: fields
 * declared on the runtime type and writable public instance properties are rewritten, with null
 * becoming an empty string or a new instance of a generic type, and values that
 * Utility.IsNumericType accepts becoming zero. Any failure is logged through Utility.LogPcPos and
 * rethrown. PcPosStatus turns PcPosStatusCode into text through Utility.ErrorMessage.
 */
namespace Belrotor.PcPos.Core
{
    using System;
    using System.Reflection;

    using Belrotor.PcPos.Core.Common;

    public class PosResultBase : EventArgs
    {
        public PosResultBase()
        {
            try
            {
                // GetType() is the runtime subclass, and DeclaredOnly limits this loop to that
                // type's own fields, static ones included, so inherited fields are left as they
                // are.
                var fields = GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (var item in fields)
                {
                    var value = item.GetValue(this) ?? (item.FieldType.IsGenericType ? Activator.CreateInstance(item.FieldType) : "");

                    if (Utility.IsNumericType(value))
                    {
                        // The value is replaced by the string "0" and converted back by
                        // ChangeType, so an int field initialised to 5 ends up as 0.
                        value = "0";
                    }

                    item.SetValue(this, Convert.ChangeType(value, item.FieldType));
                }

                var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
                foreach (var item in properties)
                {
                    // Properties without a setter, such as PcPosStatus, are skipped;
                    // PcPosStatusCode has a setter and is reset to 0 here.
                    if (item.CanWrite)
                    {
                        var value = item.GetValue(this, null) ?? (item.PropertyType.IsGenericType ? Activator.CreateInstance(item.PropertyType) : "");

                        if (Utility.IsNumericType(value))
                        {
                            value = "0";
                        }

                        item.SetValue(this, Convert.ChangeType(value, item.PropertyType), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public string PcPosStatus
        {
            get
            {
                return Utility.ErrorMessage(PcPosStatusCode);
            }
        }

        public int PcPosStatusCode
        {
            get;
            set;
        }
    }
}
