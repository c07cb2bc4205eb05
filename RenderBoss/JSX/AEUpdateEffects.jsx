// Placeholder for AEUpdateEffects.jsx, the script AdobeTools.UpdateEffectsListAE has After Effects run to write the list of
// its installed effects (effects_<version>.aefx in the app folder, read by AdobeTools.GetAEEffectsList). Not in the first
// commit; the After Effects stand-in writes that list when it is given this script.
