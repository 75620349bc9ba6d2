namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// Single grade-to-descriptor mapping rule.
    /// </summary>
    public partial class AwardDescriptorRule : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// The generator turns this field into a MinGrade property that raises PropertyChanged;
        /// grades stay text, so nothing checks they are numeric or ordered.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string minGrade = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string maxGrade = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string descriptorName = string.Empty;

        /// <summary>
        /// Creates an empty rule.
        /// </summary>
        public AwardDescriptorRule()
        {
        }

        /// <summary>
        /// Creates a rule with initial range and descriptor values.
        /// </summary>
        public AwardDescriptorRule(string minGrade, string maxGrade, string descriptorName)
        {
            // Setting through the generated properties raises notifications, though no handler can
            // be attached yet.
            this.MinGrade = minGrade;
            this.MaxGrade = maxGrade;
            this.DescriptorName = descriptorName;
        }

        /// <summary>
        /// Clones this rule into a new independent rule instance.
        /// </summary>
        public AwardDescriptorRule Clone()
            => new AwardDescriptorRule(this.MinGrade, this.MaxGrade, this.DescriptorName);
    }
}
