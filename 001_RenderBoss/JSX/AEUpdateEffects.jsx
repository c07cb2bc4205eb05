// Placeholder for AEUpdateEffects.jsx, the script AdobeTools.UpdateEffectsListAE has After Effects run to write the list of
// its installed effects. Not in the first commit.
