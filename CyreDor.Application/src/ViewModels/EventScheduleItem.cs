using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// One entry of the Events screen. Start and end times are stored as text such as "08:00 AM";
/// Status is "Upcoming", "Ongoing" or "Done" and is recomputed from the dates by EventsViewModel.
/// Editing an entry changes it in place, so every property raises PropertyChanged.
/// </summary>
public sealed class EventScheduleItem : ObservableObject
{
    private DateTime date = DateTime.Today;
    private DateTime endDate = DateTime.Today;
    private string startTime = string.Empty;
    private string endTime = string.Empty;
    private string title = string.Empty;
    private string type = string.Empty;
    private string classSection = string.Empty;
    private string venue = string.Empty;
    private string notes = string.Empty;
    private string status = string.Empty;

    public DateTime Date
    {
        get => date;
        set => SetProperty(ref date, value);
    }

    public DateTime EndDate
    {
        get => endDate;
        set => SetProperty(ref endDate, value);
    }

    public string StartTime
    {
        get => startTime;
        set
        {
            if (SetProperty(ref startTime, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(Time));
            }
        }
    }

    public string EndTime
    {
        get => endTime;
        set
        {
            if (SetProperty(ref endTime, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(Time));
            }
        }
    }

    public string Title { get => title; set => SetProperty(ref title, value ?? string.Empty); }
    public string Type { get => type; set => SetProperty(ref type, value ?? string.Empty); }
    public string ClassSection { get => classSection; set => SetProperty(ref classSection, value ?? string.Empty); }
    public string Venue { get => venue; set => SetProperty(ref venue, value ?? string.Empty); }
    public string Notes { get => notes; set => SetProperty(ref notes, value ?? string.Empty); }
    public string Status { get => status; set => SetProperty(ref status, value ?? string.Empty); }

    /// <summary>
    /// "08:00 AM - 05:00 PM"; only the start when there is no end time.
    /// </summary>
    public string Time => string.IsNullOrWhiteSpace(EndTime)
        ? StartTime
        : $"{StartTime} - {EndTime}";
}
