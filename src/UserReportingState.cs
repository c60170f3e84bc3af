/// <summary>
/// Steps of the user report flow, from idle to submitting the form.
/// </summary>
public enum UserReportingState
{
    Idle,
    CreatingUserReport,
    ShowingForm,
    SubmittingForm
};
