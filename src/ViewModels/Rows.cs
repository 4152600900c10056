using System;
using Chiron.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Astra.Desktop.ViewModels {
    /// <summary>An interface the adapter could be shared over, one row in the picker.</summary>
    public sealed record ShareableAdapter(string Name, string Detail, Func<IVehicleLink> Open) {
        /// <summary>
        /// The picker shows this text for the row.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>One link to another machine as a row: where it is, what carries the link, and how many milliseconds a round trip takes.</summary>
    public sealed partial class LinkRow : ObservableObject {
        public required string MachineId { get; init; }
        public required string Address { get; init; }

        public required string AdapterName { get; init; }

        [ObservableProperty] public partial int? RttMs { get; set; }

        public string RttText {
            get {
                if (RttMs is not { } ms) return "measuring";
                return $"{ms} ms";
            }
        }

        /// <summary>
        /// A null RttMs is not less than 60 under pattern matching, so while measuring none of
        /// IsGood, IsFair or IsPoor is true; the three ranges meet at 60 and 200 without gaps.
        /// </summary>
        public bool IsGood => RttMs is < 60;
        public bool IsFair => RttMs is >= 60 and < 200;
        public bool IsPoor => RttMs is >= 200;

        /// <summary>
        /// These properties are computed from RttMs, so bindings only refresh if each is raised
        /// here whenever RttMs changes.
        /// </summary>
        partial void OnRttMsChanged(int? value) {
            OnPropertyChanged(nameof(RttText));
            OnPropertyChanged(nameof(IsGood));
            OnPropertyChanged(nameof(IsFair));
            OnPropertyChanged(nameof(IsPoor));
        }
    }
}
