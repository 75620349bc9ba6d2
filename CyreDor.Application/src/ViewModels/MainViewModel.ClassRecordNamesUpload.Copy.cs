/*
 * Imports student names from a chosen Excel workbook into the selected class tab, or hands the
 * upload to the active quarter view outside class record mode. The file is read off the UI thread.
 * The students are sorted and replace that tab's roster, then the view is refreshed and listeners
 * are notified. A busy flag stays set from file selection until the work ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using CyreDor.Application.Services;
using CyreDor.Application.Updates;
using CyreDor.Application.Utilities;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task UploadClassNamesAsync()
    {
        if (!IsClassRecordMode)
        {
            // When no quarter view is active, the null-conditional call makes this a silent no-op.
            ActiveQuarterView?.UploadNamesCommand.Execute(null);
            return;
        }

        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show("Please save at least one class tab first before uploading names.", "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx"
        };

        if (dialog.ShowDialog() != true)
            return;

        // Set only after a file is chosen; the finally block clears it on every exit, including
        // the invalid-format return and the IOException path.
        IsClassRecordUploadingNames = true;
        var loadingStartedUtc = DateTime.UtcNow;
        var uploaded = false;

        try
        {
            // A null result is treated as an unrecognised workbook layout, not as an empty roster.
            var selectedStudents = await Task.Run(() => ClassRecordImporter.ReadStudentsFromExcel(dialog.FileName));
            if (selectedStudents == null)
            {
                ShowInvalidClassRecordNamesFormatMessage();
                return;
            }

            var sortedStudents = SortStudentsAlphabetically(selectedStudents);
            foreach (var importedStudent in sortedStudents)
            {
                EnsureClassRecordQuarterCapacity(importedStudent);
            }

            // Replaces the selected tab's whole roster rather than appending to it.
            GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex).ReplaceRange(sortedStudents);

            RefreshCurrentClassRecordStudents();
            ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
            // Awaited inside the try block, so the busy flag stays set for at least the minimum
            // duration.
            await EnsureMinimumClassRecordLoadingDurationAsync(loadingStartedUtc);
            uploaded = true;
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The Excel file is currently open or locked by another app. Please close the workbook, then try uploading again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        finally
        {
            IsClassRecordUploadingNames = false;
        }

        // Shown after the finally block so the busy state is already cleared before the modal box
        // appears; exceptions other than IOException still propagate.
        if (uploaded)
        {
            AppMessageBox.Show("Student names uploaded successfully for this class tab.", "Upload Successful",
                MessageBoxImage.Information);
        }
    }
}
