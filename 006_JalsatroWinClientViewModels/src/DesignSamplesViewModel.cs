/*
 * Builds a samples view model that starts with six fixed entries, each timestamped relative to the
 * clock when it is constructed.
 */
namespace Jalsatro.WinClient.ViewModels
{
    public class DesignSamplesViewModel : SamplesViewModel
    {
        public DesignSamplesViewModel()
        {
            // Each Updated value is the current local time minus a number of minutes, so -1800 is
            // 30 hours earlier and -14000 is about 9.7 days earlier; the calls are not in date
            // order.
            AddSample(new SampleItemViewModel() { SampleName = "My Project 1", Updated = System.DateTime.Now.AddMinutes(-30) });
            AddSample(new SampleItemViewModel() { SampleName = "Great-song", Updated = System.DateTime.Now.AddMinutes(-50) });
            AddSample(new SampleItemViewModel() { SampleName = "Just Noise", Updated = System.DateTime.Now.AddMinutes(-14000)});
            AddSample(new SampleItemViewModel() { SampleName = "Dope beats", Updated = System.DateTime.Now.AddMinutes(-1800) });
            AddSample(new SampleItemViewModel() { SampleName = "Song 1", Updated = System.DateTime.Now.AddMinutes(-5000) });
            AddSample(new SampleItemViewModel() { SampleName = "Song 2", Updated = System.DateTime.Now.AddMinutes(-3000) });
        }
    }
}
