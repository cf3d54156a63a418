/*
 * Checks how OpticalPrescriptionParser validates a prescription, flattens it into numbered fields
 * and reads it back. Validate returns its messages in field order and can also change the
 * prescription it checks. Rx builds a prescription that passes validation, and the formatting
 * tests reuse it.
 */
using OpticalPlugin.Data;
using Xunit;

namespace OpticalPlugin.Tests
{
    public class OpticalPrescriptionParserTests
    {
        private static OpticalPrescription Rx() => new OpticalPrescription
        {
            PatientName = "Asha",
            OdDistance = new OpticalEyeReading { Sph = "-1.5", Cyl = "-0.5", Axis = "90", Va = "6/6" },
            OdNear = new OpticalEyeReading { Add = "2" },
            RightPd = "31",
            LeftPd = "",
        };

        [Fact]
        public void A_valid_prescription_has_no_errors_and_a_null_one_has_one()
        {
            Assert.Empty(OpticalPrescriptionParser.Validate(Rx()));
            Assert.Equal(new[] { "Prescription details are required." }, OpticalPrescriptionParser.Validate(null));
        }

        [Fact]
        public void Validate_reports_range_and_step_errors()
        {
            // SPH -25 is outside ±20 and ADD 1.30 is not a multiple of 0.25. Each gives one
            // message, SPH first.
            var rx = new OpticalPrescription { OsDistance = { Sph = "-25.00", Add = "1.30" } };

            Assert.Equal(new[]
            {
                "OS (Left) Distance SPH must be between -20.00 and +20.00.",
                "OS (Left) Distance ADD must be in 0.25 D steps.",
            }, OpticalPrescriptionParser.Validate(rx));
        }

        [Fact]
        public void Axis_is_required_in_range_when_cyl_is_not_zero()
        {
            // A non-zero cylinder needs an axis. The right eye has none and gets the required
            // message; the left eye's 181 is past 180 and gets the range message.
            var rx = new OpticalPrescription { OdDistance = { Cyl = "-0.75" }, OsDistance = { Cyl = "1.00", Axis = "181" } };

            Assert.Equal(new[]
            {
                "OD (Right) Distance AXIS (1°–180°) is required when CYL is non-zero.",
                "OS (Left) Distance AXIS must be a whole number between 1 and 180.",
            }, OpticalPrescriptionParser.Validate(rx));
        }

        [Fact]
        public void Axis_is_cleared_when_cyl_is_blank_or_plano()
        {
            // Validate blanks the axis when the cylinder is empty or Plano, so a stray axis is not
            // kept.
            var rx = new OpticalPrescription { OdDistance = { Axis = "90" }, OsDistance = { Cyl = "Plano", Axis = "45" } };

            OpticalPrescriptionParser.Validate(rx);

            Assert.Equal("", rx.OdDistance.Axis);
            Assert.Equal("", rx.OsDistance.Axis);
        }

        [Fact]
        public void Pupil_distances_are_checked_against_their_ranges()
        {
            // Binocular PD must lie in 40–80 mm and each monocular PD in 20–40 mm. The left eye's
            // 31 passes, so only two messages come back.
            var rx = new OpticalPrescription { BinocularPd = "90", RightPd = "15", LeftPd = "31" };

            Assert.Equal(new[]
            {
                "Binocular PD must be between 40.0 and 80.0 mm.",
                "Right Monocular PD must be between 20.0 and 40.0 mm.",
            }, OpticalPrescriptionParser.Validate(rx));
        }

        [Fact]
        public void Flat_fields_hold_the_eye_lines_info_groups_and_json()
        {
            var rx = Rx();
            rx.DoctorName = "Dr. Rao";
            rx.OptometristName = "Meena";
            rx.IsCustomerOwnFrame = true;
            rx.IsRedo = true;
            rx.OriginalJobNo = "J-1";

            var f = OpticalPrescriptionParser.FormatToFlatFields(rx, "J-2");

            // Ten fields come out. fld1 holds the right distance line as SPH | CYL | AXIS | VA,
            // and fld3 the near line with only ADD set. fld5 holds the monocular PDs with a dash
            // for a blank one. fld10 holds the JSON copy that ParseFromFlatFields reads back.
            Assert.Equal(10, f.Count);
            Assert.Equal("-1.50 | -0.50 | 90° | 6/6", f["fld1"]);
            Assert.Equal("- | - | - | ADD +2.00", f["fld3"]);
            Assert.Equal("R:31/L:-", f["fld5"]);
            Assert.Equal("Patient: Asha (Self) | Optom: Meena", f["fld6"]);
            Assert.Equal("Job: J-2 | Single Vision", f["fld7"]);
            Assert.Equal("Own Frame (Re-glaze) | Redo/Remake (Ref: J-1)", f["fld9"]);
            Assert.Equal("Meena", OpticalPrescriptionParser.ParseFromFlatFields(f["fld10"]).OptometristName);
        }

        [Fact]
        public void Flat_fields_fall_back_to_the_doctor_and_a_dash()
        {
            // With no optometrist, fld6 names the doctor instead. With no PD at all, fld5 is a
            // single dash.
            var f = OpticalPrescriptionParser.FormatToFlatFields(new OpticalPrescription { DoctorName = "Dr. Rao" });

            Assert.Equal("Dr: Dr. Rao", f["fld6"]);
            Assert.Equal("-", f["fld5"]);
        }

        [Fact]
        public void Summary_shows_the_add_line_only_when_an_add_is_set()
        {
            var rx = Rx();
            // The ADD line appears while the right near ADD is set, with the blank left ADD shown
            // as a dash. The line goes once the right ADD is blanked.
            Assert.Contains("ADD: OD +2.00 / OS -", OpticalPrescriptionParser.FormatReadableSummary(rx));

            rx.OdNear.Add = "";
            Assert.DoesNotContain("ADD:", OpticalPrescriptionParser.FormatReadableSummary(rx));
        }

        [Fact]
        public void Malformed_json_parses_to_an_empty_prescription()
        {
            // Unreadable JSON gives an empty prescription with its defaults, a blank name and
            // relation Self, rather than an exception.
            var rx = OpticalPrescriptionParser.ParseFromFlatFields("{not json");

            Assert.Equal("", rx.PatientName);
            Assert.Equal("Self", rx.PatientRelation);
        }

        [Fact]
        public void Diopters_format_with_sign_and_two_decimals()
        {
            // A blank value becomes a dash, and pl or zero becomes Plano. Numbers get a sign and
            // two decimals. Non-numeric text comes back trimmed but otherwise unchanged.
            Assert.Equal("-", OpticalPrescriptionParser.FormatDiopter(" "));
            Assert.Equal("Plano", OpticalPrescriptionParser.FormatDiopter("pl"));
            Assert.Equal("Plano", OpticalPrescriptionParser.FormatDiopter("0.00"));
            Assert.Equal("+1.50", OpticalPrescriptionParser.FormatDiopter("1.5"));
            Assert.Equal("-0.75", OpticalPrescriptionParser.FormatDiopter("-0.75"));
            Assert.Equal("abc", OpticalPrescriptionParser.FormatDiopter(" abc "));
        }
    }
}
