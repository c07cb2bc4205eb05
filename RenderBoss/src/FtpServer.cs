/*
 * Holds server, user, password and folder strings. The constructor strips one leading slash, so
 * "/renders" is stored as "renders".
 */
using System;

class FtpServer
{
    public string server;
    public string user;
    public string password;
    public string folder;

    public FtpServer (string server, string user, string password, string folder)
    {
        if (folder.StartsWith("/") && folder.Length > 0) folder = folder.Substring(1);

        this.server = server;
        this.user = user;
        this.password = password;
        this.folder = folder;
            
    }  
    
}
