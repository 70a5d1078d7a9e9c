namespace BrineZo.Ui;

/// <summary>The program's name as the windows and messages show it.</summary>
public static class AppBrand
{
    public const string Title = "Manditally";
}
