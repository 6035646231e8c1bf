namespace FinanceApp.UI.Views;

public partial class PridavelntView
{
    // The yearly rows use the code-built template of PridavelntView.ProjectionRow.
    protected override void OnInitialized()
    {
        base.OnInitialized();
        ProjectionList.ItemTemplate = ProjectionRowTemplate;
    }
}
