namespace QuaveNex.Services;

/// <summary>A validated Pro key: "QuaveNexAI Pro {Major}.x, licensed to {Name} ({Email})", issued on IssuedUtc.</summary>
public sealed record LicenseInfo(string Name, string Email, int Major, DateTime IssuedUtc);
