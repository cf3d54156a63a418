/*
 * Checks a prescription and converts it to display text and a stored form. Validate does not
 * throw: it walks the four eye readings, then the three pupil distances, and collects readable
 * error messages. ValidateEye also changes the reading by clearing Axis when CYL is blank or zero,
 * so calling Validate before FormatToFlatFields means the blank axis is what gets printed and
 * stored. FormatToFlatFields fills ten string fields: four eye lines, five pipe-joined info
 * groups, and fld10 holding the whole prescription as JSON, which ParseFromFlatFields reads back.
 * FormatDiopter is shared by the eye-line and summary builders, so the Plano and sign rules match
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace OpticalPlugin.Data
{
    public static class OpticalPrescriptionParser
    {
        /// <summary>
        /// Returns an empty list when everything passes. A null prescription gives one error and
        /// stops. Blank fields are skipped rather than reported, so this never enforces that a
        /// field is filled in.
        /// </summary>
        public static List<string> Validate(OpticalPrescription rx)
        {
            var errors = new List<string>();
            if (rx == null)
            {
                errors.Add("Prescription details are required.");
                return errors;
            }

            // Near readings use the same SPH, CYL and ADD ranges as distance readings, and a null
            // reading is skipped entirely.
            ValidateEye(rx.OdDistance, "OD (Right) Distance", errors);
            ValidateEye(rx.OsDistance, "OS (Left) Distance", errors);
            ValidateEye(rx.OdNear, "OD (Right) Near", errors);
            ValidateEye(rx.OsNear, "OS (Left) Near", errors);

            ValidatePd(rx.BinocularPd, "Binocular PD", 40.0m, 80.0m, errors);
            ValidatePd(rx.RightPd, "Right Monocular PD", 20.0m, 40.0m, errors);
            ValidatePd(rx.LeftPd, "Left Monocular PD", 20.0m, 40.0m, errors);

            return errors;
        }

        /// <summary>
        /// Changes the reading: if CYL is blank or zero, Axis is cleared even when SPH or ADD
        /// errors were reported.
        /// </summary>
        private static void ValidateEye(OpticalEyeReading eye, string label, List<string> errors)
        {
            if (eye == null) return;

            ValidateDiopter(eye.Sph, label + " SPH", -20.00m, 20.00m, errors);
            // cylValue is null for a blank or unparseable CYL and 0 for Plano or PL.
            var cylValue = ValidateDiopter(eye.Cyl, label + " CYL", -8.00m, 8.00m, errors);
            ValidateDiopter(eye.Add, label + " ADD", 0.50m, 4.00m, errors);

            // An unparseable CYL gives null, so neither branch runs and Axis stays as entered.
            // Only the CYL format error is reported.
            if (cylValue.HasValue && cylValue.Value != 0.00m)
            {
                if (string.IsNullOrWhiteSpace(eye.Axis))
                {
                    errors.Add(label + " AXIS (1°–180°) is required when CYL is non-zero.");
                }
                else
                {
                    // NumberStyles.Integer rejects "90.5" and "90°". A leading sign is allowed, so
                    // "-5" parses but then fails the range check.
                    if (!int.TryParse(eye.Axis.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int axis) || axis < 1 || axis > 180)
                    {
                        errors.Add(label + " AXIS must be a whole number between 1 and 180.");
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(eye.Cyl) ||
                     (cylValue.HasValue && cylValue.Value == 0.00m))
            {
                // A CYL that is blank, Plano or 0.00 makes the axis meaningless, so it is wiped
                // and is neither printed nor serialized.
                eye.Axis = string.Empty;
            }
        }

        /// <summary>
        /// Returns the parsed number even when it is out of range or off-step. null means the input
        /// was blank or unparseable, and Plano or PL map to 0.
        /// </summary>
        private static decimal? ValidateDiopter(string raw, string fieldName, decimal min, decimal max, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string val = raw.Trim();

            if (string.Equals(val, "Plano", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "PL", StringComparison.OrdinalIgnoreCase))
            {
                return 0.00m;
            }

            // Under the invariant culture, "+2.25" parses but "2,25" fails.
            if (!decimal.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal num))
            {
                errors.Add(fieldName + " must be a valid diopter value (e.g. -1.50, +2.25, or Plano).");
                return null;
            }

            if (num < min || num > max)
            {
                // The custom format prints signs explicitly, so the range -20 to 20 reads "-20.00
                // and +20.00".
                errors.Add(string.Format("{0} must be between {1:+0.00;-0.00;0.00} and {2:+0.00;-0.00;0.00}.", fieldName, min, max));
            }

            // Checks the step in hundredths: -1.50 gives 150 % 25 = 0 and passes, while 1.30 gives
            // 130 % 25 = 5 and fails. An out-of-range value can get both this error and the range
            // error.
            decimal stepRemainder = Math.Abs(num * 100.0m) % 25.0m;
            if (stepRemainder != 0.00m)
            {
                errors.Add(fieldName + " must be in 0.25 D steps.");
            }

            return num;
        }

        private static void ValidatePd(string raw, string fieldName, decimal min, decimal max, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            // One message covers both unparseable and out-of-range input. There is no step check,
            // so 62.3 passes.
            if (!decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal val) || val < min || val > max)
            {
                errors.Add(string.Format("{0} must be between {1} and {2} mm.", fieldName, min, max));
            }
        }

        /// <summary>
        /// Blank becomes "-", and zero, Plano or PL become "Plano". Positive values get a "+" and
        /// two decimals: "1.5" becomes "+1.50" and "-0.75" stays "-0.75". Unparseable text is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        public static string FormatDiopter(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "-";
            string val = raw.Trim();
            if (string.Equals(val, "Plano", StringComparison.OrdinalIgnoreCase) || string.Equals(val, "PL", StringComparison.OrdinalIgnoreCase))
            {
                return "Plano";
            }

            if (decimal.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal num))
            {
                if (num == 0.00m) return "Plano";
                return num > 0 ? "+" + num.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : num.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            return val;
        }

        public static Dictionary<string, string> FormatToFlatFields(OpticalPrescription rx, string jobNo = null)
        {
            // A null prescription becomes an empty one, so fld10 still holds the JSON of a blank
            // object.
            rx = rx ?? new OpticalPrescription();

            List<string> measurements = new List<string>();
            if (!string.IsNullOrWhiteSpace(rx.BinocularPd)) measurements.Add("PD: " + rx.BinocularPd.Trim() + "mm");
            // A blank side prints as "-": RightPd "31" with a blank LeftPd gives "R:31/L:-".
            if (!string.IsNullOrWhiteSpace(rx.RightPd) || !string.IsNullOrWhiteSpace(rx.LeftPd))
                measurements.Add("R:" + (string.IsNullOrWhiteSpace(rx.RightPd) ? "-" : rx.RightPd.Trim()) + "/L:" + (string.IsNullOrWhiteSpace(rx.LeftPd) ? "-" : rx.LeftPd.Trim()));
            if (!string.IsNullOrWhiteSpace(rx.SegHeight)) measurements.Add("Seg: " + rx.SegHeight.Trim() + "mm");
            // Only the prism on the right distance reading is printed.
            if (!string.IsNullOrWhiteSpace(rx.OdDistance?.Prism)) measurements.Add("Prism: " + rx.OdDistance.Prism.Trim());

            List<string> people = new List<string>();
            if (!string.IsNullOrWhiteSpace(rx.PatientName)) people.Add("Patient: " + rx.PatientName.Trim() + (!string.IsNullOrWhiteSpace(rx.PatientRelation) ? " (" + rx.PatientRelation.Trim() + ")" : ""));
            // The optometrist name wins, and the doctor name appears only when the optometrist
            // name is blank.
            if (!string.IsNullOrWhiteSpace(rx.OptometristName)) people.Add("Optom: " + rx.OptometristName.Trim());
            else if (!string.IsNullOrWhiteSpace(rx.DoctorName)) people.Add("Dr: " + rx.DoctorName.Trim());

            List<string> jobInfo = new List<string>();
            if (!string.IsNullOrWhiteSpace(jobNo)) jobInfo.Add("Job: " + jobNo);
            if (!string.IsNullOrWhiteSpace(rx.DeliveryDate)) jobInfo.Add("Del: " + rx.DeliveryDate.Trim());
            if (!string.IsNullOrWhiteSpace(rx.LensType)) jobInfo.Add(rx.LensType.Trim());

            List<string> followUps = new List<string>();
            if (!string.IsNullOrWhiteSpace(rx.WarrantyValidUntil)) followUps.Add("Warranty: " + rx.WarrantyValidUntil.Trim());
            if (!string.IsNullOrWhiteSpace(rx.PowerRecheckValidUntil)) followUps.Add("Recheck: " + rx.PowerRecheckValidUntil.Trim());
            if (!string.IsNullOrWhiteSpace(rx.NextCheckupDate)) followUps.Add("Next Test: " + rx.NextCheckupDate.Trim());

            List<string> flags = new List<string>();
            if (rx.IsCustomerOwnFrame) flags.Add("Own Frame (Re-glaze)" + (!string.IsNullOrWhiteSpace(rx.OwnFrameDetails) ? ": " + rx.OwnFrameDetails.Trim() : ""));
            if (rx.IsRedo) flags.Add("Redo/Remake" + (!string.IsNullOrWhiteSpace(rx.OriginalJobNo) ? " (Ref: " + rx.OriginalJobNo.Trim() + ")" : ""));
            if (!string.IsNullOrWhiteSpace(rx.LabNotes)) flags.Add(rx.LabNotes.Trim());

            // fld5 falls back to "-" when empty, while fld6 to fld9 become empty strings. fld10
            // serializes rx as it stands, including any axis clearing done by Validate.
            return new Dictionary<string, string>
                    {
                        ["fld1"] = FormatEyeString(rx.OdDistance, false),
                        ["fld2"] = FormatEyeString(rx.OsDistance, false),
                        ["fld3"] = FormatEyeString(rx.OdNear, true),
                        ["fld4"] = FormatEyeString(rx.OsNear, true),
                        ["fld5"] = measurements.Count > 0 ? string.Join(" | ", measurements) : "-",
                        ["fld6"] = string.Join(" | ", people),
                        ["fld7"] = string.Join(" | ", jobInfo),
                        ["fld8"] = string.Join(" | ", followUps),
                        ["fld9"] = string.Join(" | ", flags),
                        ["fld10"] = JsonConvert.SerializeObject(rx)
                    };
        }

        /// <summary>
        /// Builds multi-line text and trims the trailing newline. Both distance lines always
        /// appear, even when empty, and the ADD line appears only if either near reading has an
        /// ADD. PD values are printed without trimming.
        /// </summary>
        public static string FormatReadableSummary(OpticalPrescription rx)
        {
            if (rx == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(rx.PatientName)) sb.AppendLine("Patient: " + rx.PatientName.Trim() + " (" + rx.PatientRelation + ")");
            sb.AppendLine("OD Dist: SPH " + FormatDiopter(rx.OdDistance?.Sph) + " CYL " + FormatDiopter(rx.OdDistance?.Cyl) + " AXIS " + (string.IsNullOrWhiteSpace(rx.OdDistance?.Axis) ? "-" : rx.OdDistance.Axis) + " VA " + (string.IsNullOrWhiteSpace(rx.OdDistance?.Va) ? "-" : rx.OdDistance.Va));
            sb.AppendLine("OS Dist: SPH " + FormatDiopter(rx.OsDistance?.Sph) + " CYL " + FormatDiopter(rx.OsDistance?.Cyl) + " AXIS " + (string.IsNullOrWhiteSpace(rx.OsDistance?.Axis) ? "-" : rx.OsDistance.Axis) + " VA " + (string.IsNullOrWhiteSpace(rx.OsDistance?.Va) ? "-" : rx.OsDistance.Va));
            if (!string.IsNullOrWhiteSpace(rx.OdNear?.Add) || !string.IsNullOrWhiteSpace(rx.OsNear?.Add))
                sb.AppendLine("ADD: OD " + FormatDiopter(rx.OdNear?.Add) + " / OS " + FormatDiopter(rx.OsNear?.Add));
            // Only binocular PD or right PD triggers this line, so a left PD on its own is not
            // shown.
            if (!string.IsNullOrWhiteSpace(rx.BinocularPd) || !string.IsNullOrWhiteSpace(rx.RightPd))
                sb.AppendLine("PD: " + rx.BinocularPd + "mm (R:" + rx.RightPd + " / L:" + rx.LeftPd + ") SegHt: " + rx.SegHeight + "mm");
            if (rx.IsCustomerOwnFrame) sb.AppendLine("Customer's Own Frame: " + rx.OwnFrameDetails);
            if (!string.IsNullOrWhiteSpace(rx.LabNotes)) sb.Append("Notes: " + rx.LabNotes.Trim());
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Blank input, malformed JSON or the JSON literal null all return a new empty
        /// prescription, so callers never receive null.
        /// </summary>
        public static OpticalPrescription ParseFromFlatFields(string fld10Json)
        {
            if (string.IsNullOrWhiteSpace(fld10Json)) return new OpticalPrescription();
            try { return JsonConvert.DeserializeObject<OpticalPrescription>(fld10Json) ?? new OpticalPrescription(); }
            catch { return new OpticalPrescription(); }
        }

        /// <summary>
        /// Builds "SPH | CYL | AXIS | last". For example, Sph "-1.5", Cyl "-0.5", Axis "90" and Va
        /// "6/6" give "-1.50 | -0.50 | 90° | 6/6". Near readings put "ADD +2.00" in the last slot
        /// instead of VA.
        /// </summary>
        internal static string FormatEyeString(OpticalEyeReading e, bool includeAdd)
        {
            if (e == null) return "-";
            string sph = FormatDiopter(e.Sph);
            string cyl = FormatDiopter(e.Cyl);
            string axis = string.IsNullOrWhiteSpace(e.Axis) ? "-" : e.Axis.Trim() + "°";
            string last = includeAdd ? (string.IsNullOrWhiteSpace(e.Add) ? "-" : "ADD " + FormatDiopter(e.Add)) : (string.IsNullOrWhiteSpace(e.Va) ? "-" : e.Va.Trim());
            return sph + " | " + cyl + " | " + axis + " | " + last;
        }
    }
}
