using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core;
using ClosedXML.Excel;
using CyreDor.Application.Helpers;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel
    {
        // 6 統合科目名
        [ObservableProperty] private string integratedSubSubject6Name;
        // 7 統合科目名
        [ObservableProperty] private string integratedSubSubject7Name;
        // 8 統合科目名
        [ObservableProperty] private string integratedSubSubject8Name;
        // 科目1 科目名
        [ObservableProperty] private string subject1Name;
        // 科目2 科目名
        [ObservableProperty] private string subject2Name;
        // 科目3 科目名
        [ObservableProperty] private string subject3Name;
        // 科目4 科目名
        [ObservableProperty] private string subject4Name;
        // 科目5 科目名
        [ObservableProperty] private string subject5Name;
        // 科目6 科目名
        [ObservableProperty] private string subject6Name;
        // 科目7 科目名
        [ObservableProperty] private string subject7Name;
        // 科目8 科目名
        [ObservableProperty] private string subject8Name;
        // 科目9 科目名
        [ObservableProperty] private string subject9Name;
        // 科目10 科目名
        [ObservableProperty] private string subject10Name;
        // 科目11 科目名
        [ObservableProperty] private string subject11Name;
        // 科目12 科目名
        [ObservableProperty] private string subject12Name;
        // 科目13 科目名
        [ObservableProperty] private string subject13Name;
        // 科目14 科目名
        [ObservableProperty] private string subject14Name;
        // 科目15 科目名
        [ObservableProperty] private string subject15Name;
        // 科目16 科目名
        [ObservableProperty] private string subject16Name;
        // 科目17 科目名
        [ObservableProperty] private string subject17Name;
        // 科目18 科目名
        [ObservableProperty] private string subject18Name;
        // 科目19 科目名
        [ObservableProperty] private string subject19Name;
        // 科目20 科目名
        [ObservableProperty] private string subject20Name;
        // 科目1 教員名
        [ObservableProperty] private string subject1TeacherName;
        // 科目2 教員名
        [ObservableProperty] private string subject2TeacherName;
        // 科目3 教員名
        [ObservableProperty] private string subject3TeacherName;
        // 科目4 教員名
        [ObservableProperty] private string subject4TeacherName;
        // 科目5 教員名
        [ObservableProperty] private string subject5TeacherName;
        // 科目6 教員名
        [ObservableProperty] private string subject6TeacherName;
        // 科目7 教員名
        [ObservableProperty] private string subject7TeacherName;
        // 科目8 教員名
        [ObservableProperty] private string subject8TeacherName;
        // 科目9 教員名
        [ObservableProperty] private string subject9TeacherName;
        // 科目10 教員名
        [ObservableProperty] private string subject10TeacherName;
        // 科目11 教員名
        [ObservableProperty] private string subject11TeacherName;
    }
}
