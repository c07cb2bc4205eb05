// Placeholder for t_SendToRB.jsx, the script AdobeTools.SendAepToRenderBoss_ALT has After Effects run to send a project to
// Render Boss. Not in the first commit.
