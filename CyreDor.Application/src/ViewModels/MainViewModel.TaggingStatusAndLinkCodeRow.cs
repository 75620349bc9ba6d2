/*
 * Declares two immutable data holders for the main view model: a tagging status definition made of
 * a key, a display name and a badge colour hex, and a row describing a subject-teacher record link
 * code. Values are stored exactly as passed, with no checks. The row also derives display text for
 * its grade and section and for its update time.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OpenXmlA = DocumentFormat.OpenXml.Drawing;
using OpenXmlX = DocumentFormat.OpenXml.Spreadsheet;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using OpenXmlXDR = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using WpfDataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using Point = System.Windows.Point;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// The constructor accepts any strings, including null, and the read-only properties keep them
    /// unchanged.
    /// </summary>
    public class TaggingStatusDefinitionInfo
    {
        public TaggingStatusDefinitionInfo(string key, string name, string badgeColorHex)
        {
            Key = key;
            Name = name;
            BadgeColorHex = badgeColorHex;
        }

        public string Key { get; }
        public string Name { get; }
        public string BadgeColorHex { get; }
    }

    public sealed class SubjectTeacherRecordLinkCodeRow
    {
        public SubjectTeacherRecordLinkCodeRow(
            string subjectName,
            string gradeLevel,
            string sectionName,
            string teacherName,
            string linkCode,
            DateTime updatedAt)
        {
            SubjectName = subjectName;
            GradeLevel = gradeLevel;
            SectionName = sectionName;
            TeacherName = teacherName;
            LinkCode = linkCode;
            UpdatedAt = updatedAt;
        }

        public string SubjectName { get; }

        public string GradeLevel { get; }

        public string SectionName { get; }

        public string TeacherName { get; }
        public string LinkCode { get; }
        public DateTime UpdatedAt { get; }

        /// <summary>
        /// Trimming spaces and dashes from both ends drops the separator when SectionName is empty:
        /// grade "10" with no section gives "Grade 10".
        /// </summary>
        public string GradeSection =>
            ($"Grade {GradeLevel} - {SectionName}").Trim(' ', '-');

        /// <summary>
        /// Formats as abbreviated month, day, four-digit year and 12-hour time with an AM/PM
        /// designator, using the current culture's month names and designators.
        /// </summary>
        public string UpdatedAtText =>
            UpdatedAt.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }
}
