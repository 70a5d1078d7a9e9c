namespace BrineZo.Domain.Entities;

/// <summary>One key/value setting of the company; the keys are listed in SettingKeys.</summary>
public class Setting
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
