// Placeholder for SendToRB.jsx, the template AdobeTools.CreateBossFileFromBGRender fills to turn a background .bgboss file
// into a job: the line below becomes RenderBossLoader.bgBossFile = new File("<the .bgboss file>"); and After Effects runs
// the script, which writes the job. Not in the first commit; the After Effects stand-in reads the file named there.
var RenderBossLoader = {};
/*FILE*/
