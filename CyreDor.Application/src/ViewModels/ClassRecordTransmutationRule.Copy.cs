/*
 * Stores one transmutation rule as three text fields: the initial minimum, the initial maximum and
 * the transmuted grade. They are observable properties, so bound views update when a value
 * changes. Clone builds a separate instance from the current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassRecordTransmutationRule : ObservableObject
    {
        [ObservableProperty]
        private string initialMin = string.Empty;

        [ObservableProperty]
        private string initialMax = string.Empty;

        [ObservableProperty]
        private string transmutedGrade = string.Empty;

        public ClassRecordTransmutationRule()
        {
        }

        public ClassRecordTransmutationRule(string initialMin, string initialMax, string transmutedGrade)
        {
            InitialMin = initialMin;
            InitialMax = initialMax;
            TransmutedGrade = transmutedGrade;
        }

        public ClassRecordTransmutationRule Clone() => new(InitialMin, InitialMax, TransmutedGrade);
    }
}
