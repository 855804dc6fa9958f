/*
 * Builds a diagnostics zip at path. The zip holds a UTF-8 information.txt with a Korean-labelled
 * report (time, assembly version, folders, OS, WebView2 version, last project and the page's state
 * JSON). It also holds the newest .log files from the state folder's logs directory, and
 * updates/apply-result.json when that file exists. Write owns the whole archive, and AddText and
 * AddFile each add one entry to it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

static class Diagnostics {
    internal static void Write(string path,string root,string state,string detailsJson,string webViewVersion,string projectPath){
        var report=new StringBuilder();
        report.AppendLine("STEP CAM 진단 기록");
        report.AppendLine("생성: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        report.AppendLine("프로그램 버전: "+typeof(Diagnostics).Assembly.GetName().Version);
        report.AppendLine("설치 폴더: "+root);
        report.AppendLine("사용자 기록 폴더: "+state);
        report.AppendLine("Windows: "+Environment.OSVersion.VersionString+" / "+(Environment.Is64BitProcess?"x64":"x86"));
        if(!string.IsNullOrEmpty(webViewVersion)) report.AppendLine("WebView2: "+webViewVersion);
        report.AppendLine("마지막 작업 파일: "+(projectPath??""));
        report.AppendLine();report.AppendLine("현재 화면 상태:");report.AppendLine(string.IsNullOrEmpty(detailsJson)?"":detailsJson);
        // FileMode.Create replaces any file already at path. The zip's central directory is
        // written when the archive is disposed, so the file is complete only after both using
        // blocks end.
        using(var stream=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Read))
        using(var zip=new ZipArchive(stream,ZipArchiveMode.Create)){
            AddText(zip,"information.txt",report.ToString());
            string logs=Path.Combine(state,"logs");
            if(Directory.Exists(logs)){
                var files=new DirectoryInfo(logs).GetFiles("*.log");
                // Sorts newest first, so the size and count caps drop older files.
                Array.Sort(files,(a,b)=>b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                long total=0;int count=0;
                foreach(var file in files){
                    // Stops at the first file that would pass 40 files or 8 MiB in total, and
                    // later, smaller files are not tried. Example: newest sizes 5, 4 and 1 MiB add
                    // only the 5 MiB file, since 5+4 exceeds 8.
                    if(count>=40||total+file.Length>8388608)break;
                    AddFile(zip,"logs/"+file.Name,file.FullName);
                    total+=file.Length;count++;
                }
            }
            string result=Path.Combine(state,"updates","apply-result.json");
            if(File.Exists(result)) AddFile(zip,"updates/apply-result.json",result);
        }
    }
    static void AddText(ZipArchive zip,string name,string text){var entry=zip.CreateEntry(name,CompressionLevel.Optimal);using(var stream=entry.Open()){var bytes=Encoding.UTF8.GetBytes(text);stream.Write(bytes,0,bytes.Length);}}
    /// <summary>
    /// The wide sharing lets a log that is still open for appending be read and copied.
    /// </summary>
    static void AddFile(ZipArchive zip,string name,string path){var entry=zip.CreateEntry(name,CompressionLevel.Optimal);using(var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))using(var target=entry.Open())source.CopyTo(target);}
}
