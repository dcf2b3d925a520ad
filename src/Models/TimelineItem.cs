/*
 * A timeline row for one block. Only State changes after creation, and the generated property also
 * notifies StateLabel.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SchoolBell.Windows.Models;

public partial class TimelineItem : ObservableObject
{
    public required string BlockId { get; init; }
    public required string Name { get; init; }
    public required string SubjectType { get; init; }
    public required string TimeText { get; init; }
    public required DateTime StartLocal { get; init; }
    public required DateTime EndLocal { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private BlockState state;

    /// <summary>
    /// Any state other than Current or Completed, including the enum's default, shows as Upcoming.
    /// </summary>
    public string StateLabel => State switch
    {
        BlockState.Current => "Now",
        BlockState.Completed => "Done",
        _ => "Upcoming",
    };
}
