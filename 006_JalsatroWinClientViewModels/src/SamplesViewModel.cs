/*
 * Keeps the observable list of premium samples in step with SampleMetadataManager and controls
 * which sample plays. Initialize runs at most once per 30 seconds. It diffs the known samples
 * against the list by local path, builds row view models for new files, subscribes to their
 * PlaySampleEvent, and applies removals and insertions on the UI dispatcher. PlaySample toggles a
 * single playing sample and publishes its path in SamplePath, while a CollectionView filter
 * narrows the rows by SearchText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class SamplesViewModel : BaseViewModel
  {
    #region Public members

    public EventHandler MediaEndedEvent { get; set; }

    public string DownloadUrl
    {
      get
      {
        return String.Format("{0}/sounds/downloads", _baseUrl);
      }
    }

    public string ExploreSoundsUrl
    {
      get
      {
        return String.Format("{0}/sounds/", _baseUrl);
      }
    }

    public DelegateCommand ExploreSounds { get; private set; }

    public IEnumerable<SampleItemViewModel> Samples { get { return this.samples; } }

    public string SamplePath
    {
      get { return this.samplePath; }
      set
      {
        if(value == this.samplePath) return;
        this.samplePath = value;
        this.OnPropertyChanged("SamplePath");
      }
    }

    public string SearchText
    {
      get { return this.searchText; }
      set
      {
        if (value == this.searchText)
        {
          return;
        }
        this.searchText = value;
        // Setting the text raises no property change; it only refreshes the view so the filter
        // re-runs with the new text.
        UpdateFilter();
      }
    }

    private void UpdateFilter()
    {
      this.samplesView.Refresh();
    }

    public SampleItemViewModel PlayingSample
    {
      get { return this.playingSample; }
      set
      {
        if(value == this.playingSample) return;
        this.playingSample = value;
        this.OnPropertyChanged("PlayingSample");
      }
    }

    #endregion

    #region constructor
    public SamplesViewModel()
    {
      IsLoading = true;

      ExploreSounds = new DelegateCommand(_ =>
        MixpanelManager.Instance.ClickedPromoAd(MixpanelManager.AdType.Sounds, MixpanelManager.PromoSource.Sounds));
      // OnMediaEnded is attached to the public MediaEndedEvent handler, so whoever invokes that
      // delegate ends the current sample's playing state.
      this.MediaEndedEvent = this.MediaEndedEvent + OnMediaEnded;
    
      this.samplesView = CollectionViewSource.GetDefaultView(this.samples);
      samplesView.Filter = o =>
      {
        var vm = o as SampleItemViewModel;
        // Case-insensitive substring match of the sample name against SearchText, using invariant
        // lowercasing.
        return vm != null && (vm.SampleName.ToLowerInvariant().Contains(SearchText.ToLowerInvariant()));
      };
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Dispatch initializaiton of new sample view models to the 
    /// main thread.
    /// </summary>
    /// <param name="uiThread">The 'main' dispatcher</param>
    /// <param name="retrying">
    /// Indicates that this is a retry attempt for initialization</param>
    /// <returns>False if there's not enough time between initializations</returns>
    public bool Initialize(Dispatcher uiThread, bool retrying = false)
    {
      var now = DateTime.Now;

      // Calls within 30 seconds of the last accepted run are refused. A call 12 seconds later
      // returns false and schedules a single retry 30 seconds on, which then passes. A retry that
      // is refused again is dropped. The timestamp is set before the diff runs.
      if (now.Subtract(_lastInit).TotalSeconds < 30)
      {
        // If we're in a retry attempt, there's no need to try again
        if (!retrying)
        {
          // No one is awaiting this task, so remember to log it
          Task.Delay(30*1000).ContinueWith(t => Initialize(uiThread, true))
            .LogOnError(Log);
        }
        return false;
      }
      _lastInit = now;
      var knownSamples = SampleMetadataManager.Instance.AllPremiumSamples.OrderBy(p => p.ModifiedTime).ToList();

      // Samples are matched only by local path, so a known sample already in the list is left as
      // is even if its metadata changed.
      var newKnownSamples = knownSamples.Where(ks => !this.samples.Any(s => s.FilePath == ks.LocalPath)).ToList();
      var removedSamples = this.samples.Where(s => !knownSamples.Any(ks => s.FilePath == ks.LocalPath)).ToList();


      // ModifiedTime is read as a Windows file time in UTC and shown in local time; the extension
      // is stored without its dot.
      var newViewModels = newKnownSamples.Select(sample => new SampleItemViewModel
      {
        SampleName = Path.GetFileNameWithoutExtension(sample.LocalPath),
        Updated = DateTime.FromFileTimeUtc(sample.ModifiedTime).ToLocalTime(),
        FileExtension = Path.GetExtension(sample.LocalPath).Replace(".", ""),
        LocalPath = sample.LocalPath
      }).ToList();

      foreach(var newViewModel in newViewModels)
      {
        newViewModel.PlaySampleEvent += this.PlaySample;
      }

      // BeginInvoke only queues the update, so Initialize returns true before the UI list reflects
      // it. Removed rows are unsubscribed before they are removed.
      uiThread.BeginInvoke(new Action(()=>
      {
        foreach (var samp in removedSamples)
        {
          samp.PlaySampleEvent -= this.PlaySample;
          this.samples.Remove(samp);
        }

        foreach (var samp in newViewModels)
        {
              // Known samples are ordered oldest first and each is inserted at index 0, so the
              // newest ends on top: adding A then B gives B, A.
              this.AddSample(samp);
        }

        IsLoading = false;
        UpdateFilter();
      }));
      return true;
    }

    private void OnMediaEnded(object obj, EventArgs eventArgs)
    {
      // Clears only the flag; PlayingSample and SamplePath keep pointing at the finished sample.
      this.PlayingSample.IsPlaying = false;
    }

    private void PlaySample(SampleItemViewModel sample)
    {
      // Asking to play the sample that is already playing stops it and clears the selection and
      // path. Any other request stops the previous sample first and then starts the new one.
      if (this.PlayingSample == sample && this.PlayingSample.IsPlaying)
      {
        this.PlayingSample.IsPlaying = false;
        this.SamplePath = null;
        this.PlayingSample = null;
        return;
      }
      if (this.PlayingSample != null)
      {
        this.PlayingSample.IsPlaying = false;
      }

      this.PlayingSample = sample;
      this.PlayingSample.IsPlaying = true;
      this.SamplePath = this.PlayingSample.LocalPath;
    }

    #endregion

    public void AddSample(SampleItemViewModel sample)
    {
      samples.Insert(0, sample);
    }
    public void RemoveSample(SampleItemViewModel sample)
    {
      samples.Remove(sample);
    }
    public override void ViewShown()
    {
      // The promo view is recorded only when the list is empty at the moment the view is shown.
      if (!this.Samples.Any())
      {
        MixpanelManager.Instance.ViewedPromoAd(MixpanelManager.AdType.Sounds, MixpanelManager.PromoSource.Sounds);
      }

    }
    #region Private fields

    private string samplePath;

    private readonly ObservableCollection<SampleItemViewModel> samples = new ObservableCollection<SampleItemViewModel>();
    private SampleItemViewModel playingSample;
    private readonly ICollectionView samplesView;
    private DateTime _lastInit = DateTime.MinValue;
    private string searchText = String.Empty;
    private string _baseUrl = JalsatroServer.BaseUrl;

    #endregion
  }
}
