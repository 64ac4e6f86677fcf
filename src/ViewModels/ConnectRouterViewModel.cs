/*
 * Drives the PMS chooser. OnEnterAsync runs detection on a worker thread and, if it finds
 * something, pre-selects the matching card and shows a note; the customer can change the pick with
 * SelectCommand. The selection lives only in _selected, and each PmsOption reads it back through
 * its parent, so a change to Selected tells every card to re-evaluate IsSelected. OnPrimaryAsync
 * maps the choice to a PMS type, stores it on the shared context and moves to the trial step. A
 * detected enterprise install is shown as the desktop card.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.ViewModels
{
    /// <summary>
    /// The PMS chooser. Pre-selects whatever the detection finds, lets the customer change it,
    /// records the chosen PMS type and moves on to the trial step. If nothing is detected,
    /// nothing is pre-selected.
    /// </summary>
    public sealed class ConnectRouterViewModel : StepViewModelBase
    {
        private PmsChoice _selected = PmsChoice.None;
        private string? _detectedMessage;

        public ConnectRouterViewModel(OnboardContext ctx) : base(ctx)
        {
            // Four cards in display order. The None and enterprise choices have no card of their
            // own.
            Options = new[]
            {
                new PmsOption(this, PmsChoice.Eaglesoft, "Eaglesoft", "Patterson's Eaglesoft, on this server (SQL Anywhere)."),
                new PmsOption(this, PmsChoice.OpenDental, "Open Dental", "Open Dental, connected through its secure API key."),
                new PmsOption(this, PmsChoice.DentrixDesktop, "Dentrix (desktop, G-series)", "Dentrix installed on this server (the classic desktop product)."),
                new PmsOption(this, PmsChoice.DentrixAscend, "Dentrix Ascend", "Dentrix's cloud product. No software installed locally."),
            };
            // The command parameter is expected to be a PmsOption; anything else becomes null,
            // which Select ignores.
            SelectCommand = new RelayCommand(o => Select(o as PmsOption));
        }

        public override string StepKey => "connect-router";
        public override string StepLabel => "Connect";

        // Not a stepper slot.
        public override bool ShowInStepper => false;
        public override bool ShowStepper => false;

        public override string Title => "Welcome to TalroVia";
        public override string Subtitle => "Let's connect your practice. Which software do you use?";

        public override string PrimaryButtonText => "Continue";
        public override bool ShowBack => false;
        public override bool ShowPrimary => true;
        public override bool CanPrimary => !IsBusy && Selected != PmsChoice.None;

        public IReadOnlyList<PmsOption> Options { get; }

        public RelayCommand SelectCommand { get; }

        public PmsChoice Selected
        {
            get => _selected;
            private set
            {
                // A hand-written setter instead of SetField. An unchanged value returns early, and
                // a change raises no notification for Selected itself; it raises each card's
                // IsSelected instead, which is what the cards expose.
                if (_selected == value) return;
                _selected = value;
                foreach (var o in Options) o.RaiseSelected();
                RefreshCommands();
            }
        }

        /// <summary>
        /// "We found ... on this computer" note shown when the detection finds a PMS.
        /// Null/empty hides the note.
        /// </summary>
        public string? DetectedMessage
        {
            get => _detectedMessage;
            private set => SetField(ref _detectedMessage, value);
        }

        /// <summary>
        /// Computed from the message, so it is raised by hand after each DetectedMessage change.
        /// </summary>
        public bool HasDetected => !string.IsNullOrWhiteSpace(_detectedMessage);

        public override async Task OnEnterAsync()
        {
            IsBusy = false;
            SetStatus(CheckStatus.Checking, null);
            // Clears the earlier note before detection runs. Selected is not reset, so a pick from
            // an earlier visit stays unless detection finds something.
            DetectedMessage = null;
            OnPropertyChanged(nameof(HasDetected));

            // Off the UI thread; detection is only a hint.
            var detected = await Task.Run(() =>
            {
                // Any detection exception yields None, so the step falls back to no pre-selection.
                try { return PmsRouter.DetectChoice(); }
                catch { return PmsChoice.None; } // detection is a hint — never block the step
            });

            // Enterprise has no card, so it is mapped to the desktop card, with a note pointing
            // the customer there.
            if (detected == PmsChoice.DentrixEnterprise)
            {
                // Recognised Dentrix Enterprise — route to the Desktop card, whose connect screen
                // shows its "contact TalroVia" message.
                Selected = PmsChoice.DentrixDesktop;
                DetectedMessage = "We found Dentrix Enterprise on this computer. Pick \"Dentrix (desktop)\" and we'll help you from there.";
            }
            else if (detected != PmsChoice.None)
            {
                // Any other detected choice selects its own card, and LabelFor supplies the name
                // used in the note.
                Selected = detected;
                DetectedMessage = $"We found {LabelFor(detected)} on this computer and selected it for you. Change it below if that's not right.";
            }
            else
            {
                // Nothing detected → no note; nothing pre-selected.
                DetectedMessage = null;
            }
            OnPropertyChanged(nameof(HasDetected));
            RefreshCommands();
        }

        private void Select(PmsOption? option)
        {
            // Clicks are ignored while the step is busy.
            if (option == null || IsBusy) return;
            Selected = option.Choice;
        }

        protected override Task OnPrimaryAsync()
        {
            if (IsBusy || Selected == PmsChoice.None) return Task.CompletedTask;

            var choice = Selected;
            // PmsTypeFor can return null, which is logged as "none". The value is stored on the
            // context for later steps.
            var pmsType = PmsRouter.PmsTypeFor(choice);
            Ctx.SelectedPmsType = pmsType;
            Ctx.Logger.Info("agent_config_written", $"connect-router: selected {choice} (pmsType={pmsType ?? "none"}) -> trial");

            Ctx.Navigator.GoToKey("trial");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Names used in the detection note. Any other choice, such as None, falls back to a
        /// generic phrase.
        /// </summary>
        private static string LabelFor(PmsChoice c) => c switch
        {
            PmsChoice.Eaglesoft => "Eaglesoft",
            PmsChoice.OpenDental => "Open Dental",
            PmsChoice.DentrixDesktop => "Dentrix (desktop)",
            PmsChoice.DentrixAscend => "Dentrix Ascend",
            _ => "your practice software",
        };

        /// <summary>One radio card; IsSelected follows the parent's selection.</summary>
        public sealed class PmsOption : ObservableObject
        {
            private readonly ConnectRouterViewModel _parent;

            public PmsOption(ConnectRouterViewModel parent, PmsChoice choice, string name, string description)
            {
                _parent = parent;
                Choice = choice;
                Name = name;
                Description = description;
            }

            public PmsChoice Choice { get; }
            public string Name { get; }
            public string Description { get; }

            /// <summary>
            /// Computed from the parent on every read, so RaiseSelected is needed to notify the
            /// view.
            /// </summary>
            public bool IsSelected => _parent.Selected == Choice;

            internal void RaiseSelected() => OnPropertyChanged(nameof(IsSelected));
        }
    }
}
