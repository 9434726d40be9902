using MireVel.Auth;
using MireVel.Models;
using System.Text.Json;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
    /// <summary>
    /// Must be set before the page appears, because it is read only when OnAppearing runs.
    /// </summary>
    public Models.Run? SelectedRun { get; set; }
    
    // RGB lights state per bloc (1-4): (isOn, r, g, b)
    private Dictionary<int, (bool IsOn, int R, int G, int B)> blocLights = new()
    {
        { 1, (false, 0, 0, 0) },
        { 2, (false, 0, 0, 0) },
        { 3, (false, 0, 0, 0) },
        { 4, (false, 0, 0, 0) }
    };
    
    /// <summary>
    /// Value tuples expose Item1..Item4 as fields, and System.Text.Json skips fields unless
    /// IncludeFields is set, so without it each light state would serialize as an empty object. The
    /// JSON holds Item1..Item4 rather than IsOn/R/G/B, and the int keys become the strings
    /// "1".."4".
    /// </summary>
    private static readonly JsonSerializerOptions LightStateJsonOptions = new() { IncludeFields = true };
    
    public RunDetailsPage()
    {
        InitializeComponent();
        // The computed properties raise no change notifications, so UpdateUI writes every label
        // directly instead of relying on bindings.
        BindingContext = this;
    }
    
    public string RunName => SelectedRun?.Nom ?? "N/A";
    public string RunDate => SelectedRun?.Date.ToString("dd/MM/yyyy HH:mm") ?? "N/A";
    public string ClosureMode
    {
        get
        {
            if (SelectedRun?.RawData == null) return "N/A";
            if (SelectedRun.RawData.ContainsKey("Closure") && SelectedRun.RawData["Closure"] != null)
            {
                var closure = SelectedRun.RawData["Closure"];
                if (closure is JsonElement element)
                {
                    return element.GetString() ?? "N/A";
                }
                return closure.ToString() ?? "N/A";
            }
            return "N/A";
        }
    }
    public string RunDuration => SelectedRun?.Duree ?? "N/A";
    /// <summary>
    /// Etat_du_Run from RawData takes precedence over Statut when the key is present.
    /// </summary>
    public string RunStatus => GetRunStatus() ?? SelectedRun?.Statut ?? "N/A";
    public double BlocsAvailabilityDepart 
    { 
        get 
        {
            if (SelectedRun?.RawData != null && SelectedRun.RawData.ContainsKey("Bloc_Dispo_Depart"))
            {
                return ExtractIntValue(SelectedRun.RawData["Bloc_Dispo_Depart"]);
            }
            return 0;
        }
    }
    public double BlocsAvailabilityEnd 
    { 
        get 
        {
            if (SelectedRun?.RawData != null)
            {
                // Bloc_Dispo_Fin is checked first, and Bloc_Disp_Fin is used only when it is
                // absent.
                if (SelectedRun.RawData.ContainsKey("Bloc_Dispo_Fin"))
                {
                    return ExtractIntValue(SelectedRun.RawData["Bloc_Dispo_Fin"]);
                }
                else if (SelectedRun.RawData.ContainsKey("Bloc_Disp_Fin"))
                {
                    return ExtractIntValue(SelectedRun.RawData["Bloc_Disp_Fin"]);
                }
            }
            return 0;
        }
    }
    public string RunTemp => SelectedRun?.TempDerniereMesure ?? "N/A";
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Check authentication
        if (!AuthService.Instance.IsAuthenticated)
        {
            // The redirect is not awaited, and returning here skips UpdateUI, so no run data is
            // shown to a signed-out user.
            _ = LoginPage.RedirectToLoginAsync();
            return;
        }
        
        UpdateUI();
    }
    
    private void UpdateUI()
    {
        // With no run set, the labels keep whatever the XAML gave them.
        if (SelectedRun == null) return;
        
        RunNameLabel.Text = RunName;
        RunDateLabel.Text = RunDate;
        RunClosureLabel.Text = ClosureMode;
        RunDurationLabel.Text = RunDuration;
        RunStatusLabel.Text = RunStatus;
        RunTempLabel.Text = RunTemp;
        BlocsAvailabilityDepartLabel.Text = $"{BlocsAvailabilityDepart:F0}";
        BlocsAvailabilityEndLabel.Text = $"{BlocsAvailabilityEnd:F0}";
        
        // Update temperature color based on value
        UpdateTemperatureColor();
        
        // Get bloc data
        var blocs = SelectedRun.Blocs;
        
        // Update Bloc 1
        if (blocs != null && blocs.Nb_Bloc_1 != null)
        {
            Bloc1NumberLabel.Text = blocs.Nb_Bloc_1;
            Bloc1ProductLabel.Text = blocs.Produit_1 ?? "N/A";
            Bloc1TempLabel.Text = blocs.Temp_Bloc_1 != null ? $"{blocs.Temp_Bloc_1}°C" : "N/A";
            Bloc1HumidityLabel.Text = blocs.Humidity_Bloc_1 != null ? $"{blocs.Humidity_Bloc_1}%" : "N/A";
            ColorizeTempLabel(Bloc1TempLabel, blocs.Temp_Bloc_1);
            ColorizeHumidityLabel(Bloc1HumidityLabel, blocs.Humidity_Bloc_1);
            // Order matters here: a saved Preferences state read by LoadBlocState replaces the
            // whole tuple, including the colour just loaded from RawData. Only the Light_Bloc
            // fallback keeps that colour.
            LoadBlocColor(1, SelectedRun.RawData);
            LoadBlocState(1, SelectedRun.RawData);
        }
        else if (SelectedRun.RawData.ContainsKey("Nb_Bloc_1"))
        {
            // Fallback to RawData
            Bloc1NumberLabel.Text = GetTextValue(SelectedRun.RawData["Nb_Bloc_1"]) ?? "N/A";
            Bloc1ProductLabel.Text = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Produit_1")) ?? "N/A";
            Bloc1TempLabel.Text = SelectedRun.RawData.ContainsKey("Temp_Bloc_1") ? $"{GetTextValue(SelectedRun.RawData["Temp_Bloc_1"])}°C" : "N/A";
            Bloc1HumidityLabel.Text = SelectedRun.RawData.ContainsKey("Humidity_Bloc_1") ? $"{GetTextValue(SelectedRun.RawData["Humidity_Bloc_1"])}%" : "N/A";
            string temp1 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Temp_Bloc_1"));
            string humidity1 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Humidity_Bloc_1"));
            ColorizeTempLabel(Bloc1TempLabel, temp1);
            ColorizeHumidityLabel(Bloc1HumidityLabel, humidity1);
            LoadBlocColor(1, SelectedRun.RawData);
            LoadBlocState(1, SelectedRun.RawData);
        }
        else
        {
            Bloc1NumberLabel.Text = "N/A";
            Bloc1ProductLabel.Text = "N/A";
            Bloc1TempLabel.Text = "N/A";
            Bloc1HumidityLabel.Text = "N/A";
            // Transparent text hides the "N/A" placeholders for a bloc with no data.
            Bloc1TempLabel.TextColor = Colors.Transparent;
            Bloc1HumidityLabel.TextColor = Colors.Transparent;
        }
        
        // Update Bloc 2
        if (blocs != null && blocs.Nb_Bloc_2 != null)
        {
            Bloc2NumberLabel.Text = blocs.Nb_Bloc_2;
            Bloc2ProductLabel.Text = blocs.Produit_2 ?? "N/A";
            Bloc2TempLabel.Text = blocs.Temp_Bloc_2 != null ? $"{blocs.Temp_Bloc_2}°C" : "N/A";
            Bloc2HumidityLabel.Text = blocs.Humidity_Bloc_2 != null ? $"{blocs.Humidity_Bloc_2}%" : "N/A";
            ColorizeTempLabel(Bloc2TempLabel, blocs.Temp_Bloc_2);
            ColorizeHumidityLabel(Bloc2HumidityLabel, blocs.Humidity_Bloc_2);
            LoadBlocColor(2, SelectedRun.RawData);
            LoadBlocState(2, SelectedRun.RawData);
        }
        else if (SelectedRun.RawData.ContainsKey("Nb_Bloc_2"))
        {
            Bloc2NumberLabel.Text = GetTextValue(SelectedRun.RawData["Nb_Bloc_2"]) ?? "N/A";
            Bloc2ProductLabel.Text = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Produit_2")) ?? "N/A";
            Bloc2TempLabel.Text = SelectedRun.RawData.ContainsKey("Temp_Bloc_2") ? $"{GetTextValue(SelectedRun.RawData["Temp_Bloc_2"])}°C" : "N/A";
            Bloc2HumidityLabel.Text = SelectedRun.RawData.ContainsKey("Humidity_Bloc_2") ? $"{GetTextValue(SelectedRun.RawData["Humidity_Bloc_2"])}%" : "N/A";
            string temp2 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Temp_Bloc_2"));
            string humidity2 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Humidity_Bloc_2"));
            ColorizeTempLabel(Bloc2TempLabel, temp2);
            ColorizeHumidityLabel(Bloc2HumidityLabel, humidity2);
            LoadBlocColor(2, SelectedRun.RawData);
            LoadBlocState(2, SelectedRun.RawData);
        }
        else
        {
            Bloc2NumberLabel.Text = "N/A";
            Bloc2ProductLabel.Text = "N/A";
            Bloc2TempLabel.Text = "N/A";
            Bloc2HumidityLabel.Text = "N/A";
            if (Bloc2TempLabel != null) Bloc2TempLabel.TextColor = Colors.Transparent;
            if (Bloc2HumidityLabel != null) Bloc2HumidityLabel.TextColor = Colors.Transparent;
        }
        
        // Update Bloc 3
        if (blocs != null && blocs.Nb_Bloc_3 != null)
        {
            Bloc3NumberLabel.Text = blocs.Nb_Bloc_3;
            Bloc3ProductLabel.Text = blocs.Produit_3 ?? "N/A";
            Bloc3TempLabel.Text = blocs.Temp_Bloc_3 != null ? $"{blocs.Temp_Bloc_3}°C" : "N/A";
            Bloc3HumidityLabel.Text = blocs.Humidity_Bloc_3 != null ? $"{blocs.Humidity_Bloc_3}%" : "N/A";
            ColorizeTempLabel(Bloc3TempLabel, blocs.Temp_Bloc_3);
            ColorizeHumidityLabel(Bloc3HumidityLabel, blocs.Humidity_Bloc_3);
            LoadBlocColor(3, SelectedRun.RawData);
            LoadBlocState(3, SelectedRun.RawData);
        }
        else if (SelectedRun.RawData.ContainsKey("Nb_Bloc_3"))
        {
            Bloc3NumberLabel.Text = GetTextValue(SelectedRun.RawData["Nb_Bloc_3"]) ?? "N/A";
            Bloc3ProductLabel.Text = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Produit_3")) ?? "N/A";
            Bloc3TempLabel.Text = SelectedRun.RawData.ContainsKey("Temp_Bloc_3") ? $"{GetTextValue(SelectedRun.RawData["Temp_Bloc_3"])}°C" : "N/A";
            Bloc3HumidityLabel.Text = SelectedRun.RawData.ContainsKey("Humidity_Bloc_3") ? $"{GetTextValue(SelectedRun.RawData["Humidity_Bloc_3"])}%" : "N/A";
            string temp3 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Temp_Bloc_3"));
            string humidity3 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Humidity_Bloc_3"));
            ColorizeTempLabel(Bloc3TempLabel, temp3);
            ColorizeHumidityLabel(Bloc3HumidityLabel, humidity3);
            LoadBlocColor(3, SelectedRun.RawData);
            LoadBlocState(3, SelectedRun.RawData);
        }
        else
        {
            Bloc3NumberLabel.Text = "N/A";
            Bloc3ProductLabel.Text = "N/A";
            Bloc3TempLabel.Text = "N/A";
            Bloc3HumidityLabel.Text = "N/A";
            if (Bloc3TempLabel != null) Bloc3TempLabel.TextColor = Colors.Transparent;
            if (Bloc3HumidityLabel != null) Bloc3HumidityLabel.TextColor = Colors.Transparent;
        }
        
        // Update Bloc 4
        if (blocs != null && blocs.Nb_Bloc_4 != null)
        {
            Bloc4NumberLabel.Text = blocs.Nb_Bloc_4;
            Bloc4ProductLabel.Text = blocs.Produit_4 ?? "N/A";
            Bloc4TempLabel.Text = blocs.Temp_Bloc_4 != null ? $"{blocs.Temp_Bloc_4}°C" : "N/A";
            Bloc4HumidityLabel.Text = blocs.Humidity_Bloc_4 != null ? $"{blocs.Humidity_Bloc_4}%" : "N/A";
            ColorizeTempLabel(Bloc4TempLabel, blocs.Temp_Bloc_4);
            ColorizeHumidityLabel(Bloc4HumidityLabel, blocs.Humidity_Bloc_4);
            LoadBlocColor(4, SelectedRun.RawData);
            LoadBlocState(4, SelectedRun.RawData);
        }
        else if (SelectedRun.RawData.ContainsKey("Nb_Bloc_4"))
        {
            Bloc4NumberLabel.Text = GetTextValue(SelectedRun.RawData["Nb_Bloc_4"]) ?? "N/A";
            Bloc4ProductLabel.Text = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Produit_4")) ?? "N/A";
            Bloc4TempLabel.Text = SelectedRun.RawData.ContainsKey("Temp_Bloc_4") ? $"{GetTextValue(SelectedRun.RawData["Temp_Bloc_4"])}°C" : "N/A";
            Bloc4HumidityLabel.Text = SelectedRun.RawData.ContainsKey("Humidity_Bloc_4") ? $"{GetTextValue(SelectedRun.RawData["Humidity_Bloc_4"])}%" : "N/A";
            string temp4 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Temp_Bloc_4"));
            string humidity4 = GetTextValue(SelectedRun.RawData.GetValueOrDefault("Humidity_Bloc_4"));
            ColorizeTempLabel(Bloc4TempLabel, temp4);
            ColorizeHumidityLabel(Bloc4HumidityLabel, humidity4);
            LoadBlocColor(4, SelectedRun.RawData);
            LoadBlocState(4, SelectedRun.RawData);
        }
        else
        {
            Bloc4NumberLabel.Text = "N/A";
            Bloc4ProductLabel.Text = "N/A";
            Bloc4TempLabel.Text = "N/A";
            Bloc4HumidityLabel.Text = "N/A";
            if (Bloc4TempLabel != null) Bloc4TempLabel.TextColor = Colors.Transparent;
            if (Bloc4HumidityLabel != null) Bloc4HumidityLabel.TextColor = Colors.Transparent;
        }
    }
    
    private string? GetRunStatus()
    {
        if (SelectedRun?.RawData != null && SelectedRun.RawData.ContainsKey("Etat_du_Run"))
        {
            return GetTextValue(SelectedRun.RawData["Etat_du_Run"]);
        }
        return null;
    }
    
    /// <summary>
    /// Returns a double despite the name. Missing or non-numeric input gives 0, and parsing follows
    /// the device culture.
    /// </summary>
    private double ExtractIntValue(object? value)
    {
        var textValue = GetTextValue(value);
        
        if (!string.IsNullOrEmpty(textValue) && double.TryParse(textValue, out double result))
            return result;
        
        return 0;
    }
    
    private string? GetTextValue(object? value)
    {
        if (value == null) return null;
        
        if (value is JsonElement element)
        {
            // GetString accepts only JSON string or null elements. A numeric or boolean
            // JsonElement throws here.
            return element.GetString();
        }
        
        return value.ToString();
    }
    
    private void ColorizeTempLabel(Label label, string? tempString)
    {
        if (string.IsNullOrEmpty(tempString) || label == null) 
        {
            // With no value, the text is made transparent, so a "N/A" placeholder set just before
            // it is not visible.
            if (label != null) label.TextColor = Colors.Transparent;
            return;
        }
        
        // double.TryParse follows the device culture, so whether "37.5" or "37,5" parses depends
        // on locale. An unparseable value returns here and leaves the previous colour on the
        // label.
        if (!double.TryParse(tempString, out double temp))
            return;
        
        // Math.Round uses banker's rounding, so 69.5 becomes 70 (Red) but 68.5 becomes 68
        // (Orange). Likewise 49.6 becomes 50 (Green), and 34.5 becomes 34 (White).
        var roundedTemp = (int)Math.Round(temp);
        var targetColor = roundedTemp switch
        {
            >= 70 => Colors.Red,
            >= 60 => Colors.Orange,
            >= 50 => Colors.Green,
            >= 38 => Colors.Blue,
            >= 35 => Colors.Gray,
            _ => Colors.White
        };
        
        // Runs the fade on the UI thread. If Application.Current is null, the colour is not
        // changed at all.
        Application.Current?.Dispatcher.Dispatch(() =>
        {
            label.TextColor = Colors.Transparent;
            label.Animate("ColorAnimation", (progress) =>
            {
                // Builds "#" plus two alpha hex digits plus the target's hex without its leading
                // '#', so the text fades in from alpha 00 to FF over 350 ms. For example, progress
                // 0.5 gives (byte)127.5 = 127, which is "7F".
                label.TextColor = Color.Parse($"#{(byte)(255 * progress):X2}{targetColor.ToArgbHex()[1..]}");
            }, length: 350);
        });
    }
    
    private void ColorizeHumidityLabel(Label label, string? humidityString)
    {
        if (string.IsNullOrEmpty(humidityString) || label == null) 
        {
            if (label != null) label.TextColor = Colors.Transparent;
            return;
        }
        
        if (!double.TryParse(humidityString, out double humidity))
            return;

        Color targetColor;

        // Thresholds: at most 60 is Green, above 75 is Red, and anything in between is Orange. For
        // example, 75 is Orange and 75.1 is Red.
        if (humidity <= 60)
        {
            targetColor = Colors.Green;
        }
        else if (humidity > 75)
        {
            targetColor = Colors.Red;
        }
        else
        {
            targetColor = Colors.Orange;
        }
        
        Application.Current?.Dispatcher.Dispatch(() =>
        {
            label.TextColor = Colors.Transparent;
            label.Animate("ColorAnimation", (progress) =>
            {
                label.TextColor = Color.Parse($"#{(byte)(255 * progress):X2}{targetColor.ToArgbHex()[1..]}");
            }, length: 350);
        });
    }
    
    private void UpdateTemperatureColor()
    {
        if (SelectedRun?.RawData != null && SelectedRun.RawData.ContainsKey("Température_Maximum_Atteinte"))
        {
            var tempString = GetTextValue(SelectedRun.RawData["Température_Maximum_Atteinte"]);
            if (!string.IsNullOrEmpty(tempString) && double.TryParse(tempString, out double temp))
            {
                var roundedTemp = (int)Math.Round(temp);
                // Same bands as ColorizeTempLabel, applied without animation. The colour comes
                // from Température_Maximum_Atteinte while the text comes from RunTemp. If the key
                // is missing or unparseable, the colour is left unchanged.
                RunTempLabel.TextColor = roundedTemp switch
                {
                    >= 70 => Colors.Red,
                    >= 60 => Colors.Orange,
                    >= 50 => Colors.Green,
                    >= 38 => Colors.Blue,
                    >= 35 => Colors.Gray,
                    _ => Colors.White
                };
            }
        }
    }
    
    private void LoadBlocColor(int blocNum, IDictionary<string, object?> rawData)
    {
        // Naming schemes are tried in this order, and the first one that yields a colour wins.
        // Within a scheme, a present single field blocks the R/G/B fields of that scheme even if
        // it fails to parse.
        var colorields = new[]
        {
            ($"Color_Bloc_{blocNum}", $"R_Color_Bloc_{blocNum}", $"G_Color_Bloc_{blocNum}", $"B_Color_Bloc_{blocNum}"),
            ($"Bloc_{blocNum}_Color", $"Bloc_{blocNum}_Red", $"Bloc_{blocNum}_Green", $"Bloc_{blocNum}_Blue"),
            ($"Color{blocNum}", $"Red{blocNum}", $"Green{blocNum}", $"Blue{blocNum}"),
            ($"bloc{blocNum}_color", $"bloc{blocNum}_red", $"bloc{blocNum}_green", $"bloc{blocNum}_blue")
        };
        
        int r = 0, g = 0, b = 0;
        bool colorFound = false;
        
        foreach (var (singleField, rField, gField, bField) in colorields)
        {
            if (rawData.ContainsKey(singleField))
            {
                var colorStr = GetTextValue(rawData[singleField]);
                if (!string.IsNullOrEmpty(colorStr))
                {
                    try
                    {
                        // Only "#"-prefixed hex is accepted. If FromHtml throws on bad hex, the
                        // loop moves on to the next scheme, because the break is reached only on
                        // success.
                        if (colorStr.StartsWith("#"))
                        {
                            var color = System.Drawing.ColorTranslator.FromHtml(colorStr);
                            r = color.R;
                            g = color.G;
                            b = color.B;
                            colorFound = true;
                            break;
                        }
                    }
                    catch { }
                }
            }
            else if (rawData.ContainsKey(rField) && rawData.ContainsKey(gField) && rawData.ContainsKey(bField))
            {
                var rStr = GetTextValue(rawData[rField]);
                var gStr = GetTextValue(rawData[gField]);
                var bStr = GetTextValue(rawData[bField]);
                
                // Component values are not clamped to 0-255. A failed parse can overwrite r/g/b,
                // but colorFound stays false, so those values are never stored.
                if (int.TryParse(rStr, out r) && int.TryParse(gStr, out g) && int.TryParse(bStr, out b))
                {
                    colorFound = true;
                    break;
                }
            }
        }
        
        if (colorFound)
        {
            var stateDict = new Dictionary<int, (bool, int, int, int)>
            {
                { 1, (blocLights[1].IsOn, r, g, b) },
                { 2, (blocLights[2].IsOn, r, g, b) },
                { 3, (blocLights[3].IsOn, r, g, b) },
                { 4, (blocLights[4].IsOn, r, g, b) }
            };
            stateDict[blocNum] = (blocLights[blocNum].IsOn, r, g, b);
            // Only this bloc's entry reaches blocLights. Its colour is replaced and its on/off
            // flag is kept.
            blocLights[blocNum] = stateDict[blocNum];
        }
    }
    
    private void SaveBlocState(int blocNum, bool isOn, int r, int g, int b)
    {
        // The in-memory state changes first, so it stays updated even if the Preferences write
        // throws.
        blocLights[blocNum] = (isOn, r, g, b);
        
        // Save to Preferences for persistence
        try
        {
            if (SelectedRun?.Id != null)
            {
                // One key per run id holds the state of all four blocs, so runs never share light
                // states.
                var key = $"bloc_{SelectedRun.Id}_lights";
                var stateJson = System.Text.Json.JsonSerializer.Serialize(blocLights, LightStateJsonOptions);
                Preferences.Default.Set(key, stateJson);
            }
        }
        catch { }
    }
    
    private void LoadBlocState(int blocNum, IDictionary<string, object?> rawData)
    {
        try
        {
            if (SelectedRun?.Id != null)
            {
                var key = $"bloc_{SelectedRun.Id}_lights";
                var stateJson = Preferences.Default.Get(key, "");
                
                if (!string.IsNullOrEmpty(stateJson))
                {
                    // Expects the shape SaveBlocState wrote, with all four blocs under one key.
                    // Malformed JSON throws into the outer catch, which also skips the Light_Bloc
                    // fallback below.
                    var state = System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, (bool, int, int, int)>>(stateJson, LightStateJsonOptions);
                    if (state != null && state.ContainsKey(blocNum))
                    {
                        blocLights[blocNum] = state[blocNum];
                        return;
                    }
                }
            }
            
            // Fallback: try to load from RawData
            if (rawData.ContainsKey($"Light_Bloc_{blocNum}"))
            {
                var lightStr = GetTextValue(rawData[$"Light_Bloc_{blocNum}"]);
                // bool.TryParse accepts only "true"/"false" in any letter case. Values like "1"
                // leave the state unchanged.
                if (!string.IsNullOrEmpty(lightStr) && bool.TryParse(lightStr, out bool lightOn))
                {
                    var (_, r, g, b) = blocLights[blocNum];
                    blocLights[blocNum] = (lightOn, r, g, b);
                }
            }
        }
        catch { }
    }
}
