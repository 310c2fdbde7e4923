/*
 * Writes an HTML5 application cache manifest into the HTTP response. Subclasses fill the three
 * protected collections first, and Initiate then writes the header, CACHE, NETWORK and FALLBACK
 * sections in that order. ProcessDirectory walks a folder tree and adds each file's app-relative
 * URL to the cache list.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Optimization;
using WebCommonCtrls;

namespace Offline
{
  public class OfflineHandler
  {
    protected List<string> cacheResources = new List<string>();
    protected List<string> networkResources = new List<string>();
    protected Dictionary<string, string> fallbackResources = new Dictionary<string, string>();

    public void Initiate( HttpContext context )
    {
      HttpResponse response = context.Response;

      // Browsers accept an application cache manifest only when it is served with this MIME type.
      context.Response.ContentType = "text/cache-manifest";

      WriteManifestHeader( response );
      WriteCacheResources( response );
      WriteNetwork( response );
      WriteFallback( response );
    }

    private void WriteManifestHeader( HttpResponse response )
    {
      AssemblyHelper helper = new AssemblyHelper( Assembly.GetExecutingAssembly() );

      response.Output.WriteLine( "CACHE MANIFEST" );
      // This comment line embeds the assembly's file version, so a new build changes the
      // manifest's bytes and browsers fetch the cached entries again.
      response.Output.WriteLine( "#V" + helper.FileVersion );
    }

    private void WriteCacheResources( HttpResponse response )
    {
      response.Output.WriteLine( "CACHE:" );

      foreach (string resource in this.cacheResources)
      {
        response.Output.WriteLine( resource );
      }
    }

    private void WriteNetwork( HttpResponse response )
    {
      // The blank line separates the CACHE list from the next section header.
      response.Output.WriteLine();
      response.Output.WriteLine( "NETWORK:" );

      foreach (string resource in this.networkResources)
      {
        response.Output.WriteLine( resource );
      }
    }

    private void WriteFallback( HttpResponse response )
    {
      response.Output.WriteLine();
      response.Output.WriteLine( "FALLBACK:" );

      foreach (KeyValuePair<string, string> pair in this.fallbackResources)
      {
        // Each entry is written as a URL pattern and its fallback URL, separated by a single
        // space.
        response.Output.WriteLine( pair.Key + " " + pair.Value );
      }
    }

    protected void ProcessDirectory( string targetDirectory, string rootFolder )
    {
        // Process the list of files found in the directory.
        string[] files = Directory.GetFiles( targetDirectory );

        foreach (string fileName in files)
        {
            ProcessFile( fileName, rootFolder );
        }

        // Recurse into subdirectories of this directory.
        string[] subdirectoryEntries = Directory.GetDirectories( targetDirectory );

        foreach (string subdirectory in subdirectoryEntries)
        {
            // Each subdirectory passes down the same rootFolder, so every file is trimmed relative
            // to the same folder name.
            ProcessDirectory( subdirectory, rootFolder );
        }
    }

    private void ProcessFile( string path, string rootFolder )
    {
        // For example, a path of C:\site\img\a.png with rootFolder "img" is trimmed to img\a.png
        // and becomes the URL ~\img\a.png.
        var rootFolderIndex = path.IndexOf( rootFolder );
        this.cacheResources.Add( Scripts.Url( @"~\" + path.Substring( rootFolderIndex ) ).ToString() );
    }
  }
}
