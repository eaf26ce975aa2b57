using System.Collections.Generic;

/// <summary>Which features are on, as its creator gives them.</summary>
public sealed class FeatureToggler
{
    private readonly HashSet<string> features;

    public FeatureToggler(params string[] features) => this.features = new HashSet<string>(features);

    public bool IsFeatureOn(string feature) => features.Contains(feature);
}
