namespace QuaveNex;

/// <summary>Which colour theme to use.</summary>
public enum ThemeMode { System, Light, Dark }
