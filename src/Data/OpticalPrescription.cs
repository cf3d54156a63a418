/*
 * Plain data classes for one optical bill. OpticalPrescription holds patient and practitioner
 * details, lens choices, four per-eye readings (right and left, distance and near), measurements,
 * follow-up dates and one lab dispatch record. Almost every value is a string initialized to
 * empty, and nested objects are created up front, so a freshly constructed prescription has no
 * null members.
 */
using System;
using Newtonsoft.Json;

namespace OpticalPlugin.Data
{
    /// <summary>
    /// Eye-level optical reading (SPH/CYL/AXIS/ADD/VA/PRISM/BC/DIA/BASE) for a single eye.
    /// </summary>
    public class OpticalEyeReading
    {
        /// <summary>
        /// Readings are kept as strings, so signs and decimals such as "+1.25" or "-0.50" are
        /// stored exactly as entered; nothing here parses or checks ranges.
        /// </summary>
        public string Sph { get; set; } = string.Empty;
        public string Cyl { get; set; } = string.Empty;
        public string Axis { get; set; } = string.Empty;
        public string Add { get; set; } = string.Empty;
        public string Va { get; set; } = string.Empty;
        public string Prism { get; set; } = string.Empty;
        public string BaseDirection { get; set; } = string.Empty;
        public string Bc { get; set; } = string.Empty;
        public string Dia { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outsourcing dispatch details for the Optical workflow.
    /// </summary>
    public class ExternalLabDispatch
    {
        public string LabName { get; set; } = string.Empty;
        public string LabRefNo { get; set; } = string.Empty;
        /// <summary>
        /// LabCost is the only numeric field in the dispatch record; its three dates are free
        /// strings with no enforced format.
        /// </summary>
        public decimal LabCost { get; set; }
        public string SentDate { get; set; } = string.Empty;
        public string ExpectedReturnDate { get; set; } = string.Empty;
        public string ReceivedDate { get; set; } = string.Empty;
    }

    /// <summary>
    /// Full per-patient prescription data serialized as JSON into
    /// tblpossale.user_defined_3 (Rx) for optical bills.
    /// </summary>
    public class OpticalPrescription
    {
        // Patient and Consulting Doctor/Optometrist details
        public string PatientName { get; set; } = string.Empty;
        /// <summary>
        /// New prescriptions default to the relation "Self", the lens type "Single Vision" and the
        /// index "1.56".
        /// </summary>
        public string PatientRelation { get; set; } = "Self";
        public string DoctorName { get; set; } = string.Empty;
        public string OptometristName { get; set; } = string.Empty;
        public bool IsCustomerOwnFrame { get; set; }
        public bool IsRedo { get; set; }

        // Prescription levels
        public string LensType { get; set; } = "Single Vision";
        public string LensCoating { get; set; } = string.Empty;
        public string LensIndex { get; set; } = "1.56";
        /// <summary>
        /// All four readings are created in advance, so callers can write OdDistance.Sph without a
        /// null check. A JSON value of null for one of them would still replace it with null.
        /// </summary>
        public OpticalEyeReading OdDistance { get; set; } = new OpticalEyeReading();
        public OpticalEyeReading OsDistance { get; set; } = new OpticalEyeReading();
        public OpticalEyeReading OdNear { get; set; } = new OpticalEyeReading();
        public OpticalEyeReading OsNear { get; set; } = new OpticalEyeReading();

        // Pupillary distances and vertex distance measurements
        public string BinocularPd { get; set; } = string.Empty;
        /// <summary>
        /// The per-eye PDs are stored separately from BinocularPd, and nothing keeps the values
        /// consistent with each other.
        /// </summary>
        public string RightPd { get; set; } = string.Empty;
        public string LeftPd { get; set; } = string.Empty;
        public string SegHeight { get; set; } = string.Empty;
        public string VertexDistance { get; set; } = string.Empty;

        // Additional accessory or frame notes
        public string OwnFrameDetails { get; set; } = string.Empty;
        public string OriginalJobNo { get; set; } = string.Empty;
        /// <summary>
        /// These dates are plain strings; this class neither enforces a format nor derives one date
        /// from another.
        /// </summary>
        public string DeliveryDate { get; set; } = string.Empty;
        public string NextCheckupDate { get; set; } = string.Empty;
        public string ContactLensRefillDate { get; set; } = string.Empty;
        public string WarrantyValidUntil { get; set; } = string.Empty;
        public string PowerRecheckValidUntil { get; set; } = string.Empty;
        public string LabNotes { get; set; } = string.Empty;

        // External Lab Dispatch tracking and status
        public ExternalLabDispatch ExternalLab { get; set; } = new ExternalLabDispatch();
    }
}
