/*
 * Edits a copy of the layout settings. The constructor reads OptimalLength and IterationCount from
 * the shared configuration instance, and Save writes both back and persists them. Edits are lost
 * unless Save is called.
 */
using Zallatra.Visio.Domain;

namespace Zallatra.Visio.ViewModel
{
    public class SettingsPresenter
    {
        public double OptimalLength { get; set; }

        public double IterationCount { get; set; }

        public SettingsPresenter()
        {
            OptimalLength = ApplicationConfiguration.Instance.OptimalLength;
            IterationCount = ApplicationConfiguration.Instance.IterationCount;
        }

        public void Save()
        {
            ApplicationConfiguration.Instance.OptimalLength = OptimalLength;
            ApplicationConfiguration.Instance.IterationCount = IterationCount;
            ApplicationConfiguration.Instance.Save();
        }
    }
}
