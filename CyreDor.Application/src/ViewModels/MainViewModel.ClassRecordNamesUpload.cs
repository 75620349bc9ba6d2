/*
 * Uploads a roster of student names from an Excel workbook into the selected class tab. Outside
 * class-record mode it hands the work to the active quarter view instead. The flow is: check for a
 * configured tab, pick a file, parse it on a worker thread, size each student's quarter storage,
 * replace the tab's roster sorted by name, then refresh the view and notify listeners. The file
 * also declares an immutable row type for subject-teacher link codes.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Documents;
using Microsoft.Win32;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OpenXmlA = DocumentFormat.OpenXml.Drawing;
using OpenXmlX = DocumentFormat.OpenXml.Spreadsheet;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using OpenXmlXDR = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using WpfDataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using Point = System.Windows.Point;
using System.Threading.Tasks;
using CyreDor.Core.Models;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private async Task UploadClassRecordNamesAsync()
        {
            // Outside class-record mode the quarter view's own command does the upload, and the
            // null-conditional call means nothing happens when no quarter view is active.
            if (!IsClassRecordMode)
            {
                ActiveQuarterView?.UploadNamesCommand.Execute(null);
                return;
            }

            if (!HasConfiguredClassRecordEntries)
            {
                AppMessageBox.Show(
                    "Please save at least one class tab first before uploading names.",
                    "No Class Available",
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx"
            };
            // ShowDialog returns a nullable bool, so both cancel (false) and a closed dialog
            // (null) end the upload before any state changes.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The busy flag is set before the try so that the finally clears it on every exit
            // path: the invalid-format return, the locked-file catch and any exception that
            // propagates.
            IsClassRecordUploadingNames = true;
            var startedUtc = DateTime.UtcNow;
            // This is set only as the last step of the try, so the success message after the
            // finally appears only when the whole upload completed.
            var uploaded = false;
            try
            {
                var filePath = dialog.FileName;
                // Parsing runs on the thread pool, and a null result means the workbook was not in
                // the expected format.
                var students = await Task.Run(() => LoadClassRecordStudentsFromFile(filePath));
                if (students == null)
                {
                    ShowInvalidClassRecordNamesFormatMessage();
                    return;
                }

                foreach (var student in students)
                {
                    EnsureClassRecordQuarterCapacity(student);
                }

                // The selected tab's roster is replaced outright rather than merged, so names from
                // an earlier upload that are missing from this file are dropped.
                GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex)
                    .ReplaceRange(SortStudentsAlphabetically(students));
                RefreshCurrentClassRecordStudents();
                ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

                // Keeps the loading state visible for a minimum span measured from startedUtc, so
                // a very fast parse does not only flash the indicator.
                await EnsureMinimumClassRecordLoadingDurationAsync(startedUtc);
                uploaded = true;
            }
            catch (IOException)
            {
                // Only IOException is caught here, so a locked or open workbook gets a message,
                // while other exceptions propagate after the finally clears the flag.
                AppMessageBox.Show(
                    "The Excel file is currently open or locked by another app. Please close the workbook, then try uploading again.",
                    "Excel File In Use",
                    MessageBoxImage.Warning);
                return;
            }
            finally
            {
                IsClassRecordUploadingNames = false;
            }

            if (uploaded)
            {
                AppMessageBox.Show("Student names uploaded successfully for this class tab.", "Upload Successful");
            }
        }
    }

    public sealed class SubjectTeacherRecordLinkCodeRow
    {
        public SubjectTeacherRecordLinkCodeRow(string subjectName, string gradeLevel, string sectionName, string teacherName, string linkCode, DateTime updatedAt)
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
        /// Only the ends are trimmed, so an empty section turns "Grade 7 - " into "Grade 7", but an
        /// empty grade leaves "Grade  - A" unchanged.
        /// </summary>
        public string GradeSection => $"Grade {GradeLevel} - {SectionName}".Trim(' ', '-');
        public string UpdatedAtText => UpdatedAt.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }
}
