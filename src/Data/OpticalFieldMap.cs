/*
 * Defines the fixed vocabulary for optical sales: the marker value, the seven order statuses, and
 * the text formats used for timestamps and date keys. Status checks trim the input and ignore
 * case. CanTransition lets an empty current status move to any valid status. It treats Cancelled
 * and Delivered as final and allows every other move, including backward ones. The format helpers
 * always use the invariant culture, so stored values do not depend on machine settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OpticalPlugin.Data
{
    /// <summary>
    /// Maps optical-specific logical fields used across the plugin.
    /// </summary>
    public static class OpticalFieldMap
    {
        /// <summary>
        /// Optical marker stored in tblpossale.user_defined_1.
        /// </summary>
        public const string OpticalMarker = "OPTICAL";

        /// <summary>
        /// Format for tblpossale.user_defined_2 — local wall-clock, minute resolution.
        /// </summary>
        public const string TimestampFormat = "yyyyMMddHHmm";

        /// <summary>
        /// Format for StatusChangedDate — date-only bucket for dashboard queries.
        /// </summary>
        public const string DateKeyFormat = "yyyyMMdd";

        public const string StatusRxOnly = "RxOnly";
        public const string StatusOrdered = "Ordered";
        public const string StatusInLab = "InLab";
        public const string StatusOutsourced = "Outsourced";
        public const string StatusReadyForPickup = "ReadyForPickup";
        public const string StatusDelivered = "Delivered";
        public const string StatusCancelled = "Cancelled";

        /// <summary>
        /// Case-insensitive, so "inlab" counts as valid; the string itself is not normalized to the
        /// constant's casing.
        /// </summary>
        private static readonly HashSet<string> ValidStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StatusRxOnly, StatusOrdered, StatusInLab, StatusOutsourced,
            StatusReadyForPickup, StatusDelivered, StatusCancelled
        };

        /// <summary>
        /// Checks if the provided status string is a recognized optical order status.
        /// </summary>
        public static bool IsValidStatus(string status)
        {
            // Trims before the lookup, so " Ordered " is valid, while null, empty or whitespace is
            // not.
            return !string.IsNullOrWhiteSpace(status) && ValidStatuses.Contains(status.Trim());
        }

        /// <summary>
        /// Enforces workflow rules on order status progression.
        /// </summary>
        public static bool CanTransition(string currentStatus, string nextStatus)
        {
            // An invalid target is rejected first. Then a null or blank current status allows any
            // valid target, as for a new order.
            if (!IsValidStatus(nextStatus)) return false;
            if (string.IsNullOrWhiteSpace(currentStatus)) return true;

            var current = currentStatus.Trim();
            var next = nextStatus.Trim();

            // Staying in the same status is always allowed, even from Cancelled or Delivered; for
            // example, "delivered" to "Delivered" returns true.
            if (string.Equals(current, next, StringComparison.OrdinalIgnoreCase)) return true;
            // Cancelled and Delivered are terminal; for example, Delivered to Cancelled returns
            // false.
            if (string.Equals(current, StatusCancelled, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(current, StatusDelivered, StringComparison.OrdinalIgnoreCase)) return false;

            // Every other pair is allowed, including backward moves such as ReadyForPickup to
            // Ordered or InLab to RxOnly.
            return true;
        }

        /// <summary>
        /// Formats a DateTime as the wire timestamp yyyyMMddHHmm.
        /// </summary>
        public static string FormatTimestamp(DateTime dt)
        {
            // Seconds are dropped and no time-zone kind is kept; for example, 14:07:59 formats
            // with "1407" as its last four digits.
            return dt.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a wire timestamp back to DateTime.
        /// </summary>
        public static bool TryParseTimestamp(string value, out DateTime result)
        {
            // A null value makes TryParseExact return false. Exactly twelve digits in the format's
            // order are required, and the parsed result has an unspecified kind.
            return DateTime.TryParseExact(
                value?.Trim(),
                TimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result);
        }

        /// <summary>
        /// Formats a nullable DateTime as yyyyMMdd for StatusChangedDate; empty string if null.
        /// </summary>
        public static string FormatDateKey(DateTime? dt)
        {
            // Returns an empty string for null, so callers always get a string.
            return dt.HasValue ? dt.Value.ToString(DateKeyFormat, CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
