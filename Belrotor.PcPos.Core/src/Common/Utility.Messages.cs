/*
 * Helpers for the POS layer: a 32-bit string hash reduced below 100,000,000, a 16-digit-style key
 * built from two such hashes, and mappings from numeric codes to Persian message texts.
 * GetResponseCodeMessage looks first in the project's resource set and then in a hard-coded table.
 * None of these methods keeps state between calls.
 */
using System;
using System.Text;

namespace Belrotor.PcPos.Core.Common
{
    public static partial class Utility
    {

        #region Private Member

        /// <summary>
        /// Modulus for GetStableHash, so every result falls in 0..99,999,999, at most 8 decimal
        /// digits.
        /// </summary>
        private const int MUST_BE_LESS_THAN = 100000000;


        #endregion

        /// <summary>
        /// Unlike string.GetHashCode, this result depends only on the input's bytes, so it stays
        /// the same across processes and runs.
        /// </summary>
        internal static int GetStableHash(string input)
        {
            // unchecked lets the shifts and additions wrap around at 32 bits instead of throwing
            // OverflowException.
            unchecked
            {
                uint hash = 0;

                // Encoding.Unicode gives two bytes per char, so each character feeds the loop
                // twice; null is hashed as the empty string.
                var bytes = Encoding.Unicode.GetBytes(input ?? string.Empty);

                foreach (var b in bytes)
                {
                    // Each byte is added, then mixed through a shift-add and a shift-xor, so every
                    // bit of the running hash depends on all earlier bytes.
                    hash += b;
                    hash += (hash << 10);
                    hash ^= (hash >> 6);
                }

                // The final shifts spread the last bytes' bits across the whole word before the
                // modulus is taken.
                hash += (hash << 3);
                hash ^= (hash >> 11);
                hash += (hash << 15);

                // hash is unsigned, so the remainder is never negative, and the cast to int cannot
                // overflow.
                return (int)(hash % MUST_BE_LESS_THAN);
            }
        }

        /// <summary>
        /// The two halves of the input are hashed separately and their decimal strings are joined,
        /// giving up to 16 digits. The halves are not zero-padded, so shorter results are possible.
        /// </summary>
        public static string ToN16Hash(string input)
        {
            // Null and empty input give a single hash value, not two joined values.
            if (String.IsNullOrEmpty(input))
                return GetStableHash(input).ToString();

            // Math.Round uses banker's rounding by default. Length 5 gives 2.5, which rounds to 2
            // ("ab" + "cde"). Length 7 gives 3.5, which rounds to 4. Length 1 gives 0.5, which
            // rounds to 0, so the first half is empty.
            var half_input = Convert.ToInt32(Math.Round((input.Length / 2d)));

            var number1 = GetStableHash(input.Substring(0, half_input));
            var number2 = GetStableHash(input.Substring(half_input));
            // Example: hashes 1234 and 56789012 join into "123456789012", which is 12 digits and
            // not 16.
            var result = number1.ToString() + number2.ToString();
            return result;

        }

        /// <summary>
        /// Maps codes 0 to 6 to fixed Persian texts; code 4 is the one success text. Every other
        /// value, including negatives, falls to the default text.
        /// </summary>
        public static string ErrorMessage(int errorNo)
        {
            switch (errorNo)
            {
                case 0:
                    return "پاسخی دریافت نشد";
                case 1:
                    return "خطا حداکثر دفعات تکرار";
                case 3:
                    return "لغو تراکنش توسط کاربر پوز ";
                case 2:
                    return "لغو تراکنش توسط پی سی پوز";
                case 4:
                    return "عملیات موفق";
                case 5:
                    return "خطای داخلی";
                case 6:
                    return "خطای درخواست همزمان";
                default:
                    return "خطا ناشناخته";

            }
        }

        /// <summary>
        /// Only the eleven integral and floating-point type codes count; Boolean, Char and String
        /// return false. A null argument throws NullReferenceException from GetType.
        /// </summary>
        public static bool IsNumericType(Object o)
        {
            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:

                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resources are tried first, under the keys "SwitchCode_n" and then "PosCode_n". If
        /// neither yields text, the raw string is matched against a fixed table for 460 to 526.
        /// </summary>
        public static string GetResponseCodeMessage(string pResponseCode)
        {
            if (string.IsNullOrEmpty(pResponseCode))
                return string.Empty;

            int outval = -1;
            // If parsing fails, TryParse sets outval to 0, so a non-numeric code looks up the
            // resource keys for 0.
            int.TryParse(pResponseCode, out outval);

            // The arguments true, true create the set if needed and fall back to parent cultures,
            // so a missing localized entry can still come from the neutral resources.
            var set = Properties.Resources.ResourceManager
                .GetResourceSet(System.Globalization.CultureInfo.CurrentCulture, true, true);

            string _des_switch = set.GetString(@"SwitchCode_" + outval);
            if (string.IsNullOrEmpty(_des_switch))
            {
                _des_switch = set.GetString(@"PosCode_" + outval);
            }

            if (!string.IsNullOrEmpty(_des_switch))
                return _des_switch;


            // This match uses the original string and not the parsed number, so "0460" can match a
            // resource for 460 but never this table.
            switch (pResponseCode)
            {
                case "460":
                    return "موفق: تراکنش به درستي انجام شده است";
                case "461":
                    return "ناموفق: تراکنش به دليل کد پاسخ غير صفر از مرکز، ناموفق بوده است";
                case "462":
                    return "ناموفق: اشکال در ارتباط.";
                case "463":
                    return "ناموفق: خط تلفن اشغال است.";
                case "464":
                    return "ناموفق: اشکال در خط تلفن.";
                case "465":
                    return "ناموفق: شماره تلفن تنظيم نيست.";
                case "466":
                    return "ناموفق: تراکنش کنسل شد.";
                case "467":
                    return "ناموفق: اشکال در خواندن کارت.";
                case "468":
                    return "ناموفق: پاسخ از مرکز دريافت نشد. اصلاحيه تراکنش ارسال مي شود.";
                case "469":
                    return "ناموفق: غيره.";
                case "470":
                    return "ناموفق: کد ترمينال وارد شده معتبر نمي باشد.";
                case "471":
                    return "ناموفق: در استعلام تراکنش بصورت offline تراکنش پيدا نشد.";
                case "472":
                    return "دريافت اطلاعات نامعتبر از دستگاه POS از طريق پورت سريال.";
                case "473":
                    return "وقوع Timeout و عدم دريافت پاسخ از POS در مهلت زماني مشخص (حداکثر 150 ثانيه).";
                case "475":
                    return "اصلاحيه تراکنش قبلا انجام شده است. (در پاسخ به ارسال اصلاحيه).";
                case "476":
                    return "پذيرنده کارت شناخته شده نيست. تراکنش بازکردن سازمان را انجام دهيد.";
                case "477":
                    return "اشکال در سيستم مرکزي.";
                case "478":
                    return "پيام نادرست است. يکي از دلايل اين خطا عدم مجوز پايانه در انجام عمليات مورد نظر مي باشد.";
                case "479":
                    return "مقدار ريالي غلط است. (مبلغ تراکنش صحيح نمي باشد).";
                case "480":
                    return "شماره کارت شناخته شده نيست. (کارت در سيستم خدمات کارت نا معتبر است).";
                case "481":
                    return "در پاسخ به تراکنش باز کردن سازمان: قبلا باز شده است.";
                case "482":
                    return "در پاسخ به تراکنش بستن سازمان: قبلا بسته شده است.";
                case "483":
                    return "در پاسخ به تراکنش تراز جاري پايانه: مجمور تراکنش هاي پايانه با مجمور تراکنش هاي مرکز برابر نيست.";
                case "484":
                    return "داده اي از تراکنش ارسالي غلط است و اين داده در مرکز پيدا نشد. يکي از اين موارد شماره پايانه است.";
                case "485":
                    return "فرمت اشتباه است.";
                case "486":
                    return "تاريخ انقضاي کارت سپري شده است.";
                case "487":
                    return "تراکنش مالي تاييد نشده است.";
                case "488":
                    return "کارت به علت مفقود شدن مسدود موقت است.";
                case "489":
                    return "کارت به علت دزديده شدن دايما مسدود است.";
                case "490":
                    return "کارت فاقد موجودي کافي جهت انجام تراکنش مالي است.";
                case "491":
                    return "رمز نامعتبر.";
                case "492":
                    return "کارت نامعتبر.";
                case "493":
                    return "تراکنش غير مجاز.";
                case "494":
                    return "مبلغ تراکنش هاي اين کارت از حد مجاز گذشته است.";
                case "495":
                    return "مبلغ تراکنش روز اين کارت از حد مجاز گذشته است.";
                case "496":
                    return "تعداد تراکنش هاي مربوط به اين کارت از حد مجاز گذشته است.";
                case "497":
                    return "حساب مسدود است.";
                case "498":
                    return "تعداد رمز نا معتبر از حد مجاز گذشته است.";
                case "499":
                    return "روز مالي صحيح نيست.";
                case "500":
                    return "کارت فعال نيست.";
                case "501":
                    return "حساب تعريف نشده است.";
                case "502":
                    return "به دليل اشکال در حساب تراکنش پذيرفته نيست.";
                case "503":
                    return "کارت قبلا باطل شده است.";
                case "504":
                    return "سيستم مرکزي آماده نيست.";
                case "505":
                    return "سيستم مرکزي فعال نيست.";
                case "506":
                    return "خطاي دروني سيستم مرکزي.";
                case "507":
                    return "تراکنش روي اين دستگاه مجاز نيست.";
                case "508":
                    return "خطاي دروني سيستم مرکزي.";
                case "509":
                    return "خطاي دروني سيستم مرکزي.";
                case "510":
                    return "خطاي دروني سيستم مرکزي.";
                case "511":
                    return "ارتباط در حين پردازش قطع شده است.";
                case "512":
                    return "عدم دريافت پاسخ به علت وقوع Timeout در مرکز و اعلام آن توسط مرکز به دستگاه.";
                case "513":
                    return "صادر کننده نا معتبر است ";
                case "514":
                    return "به علت ترافيک تراکنشها صف تراکنشها در سيستم مرکزي پر شده است.";
                case "515":
                    return "شماره تراکنش تکراري است.";
                case "516":
                    return "اشکال در سيستم مرکزي.";
                case "517":
                    return "طول شماره پایانه مجاز نمیباشد.";
                case "518":
                    return "طول شماره پذیرنده مجاز نمیباشد.";
                case "519":
                    return "طول شماره قبض مجاز نمیباشد.";
                case "520":
                    return "طول مبلغ مجاز نمیباشد.";
                case "521":
                    return "طول تاریخ ورودی مجاز نمیباشد.";
                case "522":
                    return "طول زمان ورودی مجاز نمیباشد.";
                case "523":
                    return "خطا در ارسال اطلاعات به دستگاه پوز.";
                case "524":
                    return "پورت سریال بسته است.";
                case "525":
                    return "نام پورت سریال وارد نشده است.";
                case "526":
                    return "خطا در باز کردن پورت سریال.";

                // Codes with no resource and no case here, such as 474, get the generic text and
                // not an empty string.
                default:
                    return "خطا ناشناخته";

            }
        }




    }
}
