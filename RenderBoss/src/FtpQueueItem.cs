/// <summary>
/// Holds a local file path paired with a remote file path.
/// </summary>
class FtpQueueItem
{
    public string localFile;
    public string remoteFile;
        
    public FtpQueueItem (string file, string ftpFile)
    {
        this.localFile = file;
        this.remoteFile = ftpFile;
            
    }  
    
}
