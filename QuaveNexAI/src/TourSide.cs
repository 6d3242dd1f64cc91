namespace QuaveNex;

/// <summary>Which side of its target an onboarding-tour step's card sits on.</summary>
public enum TourSide { Auto, Right, Left, Above, Below }
