using Microsoft.Owin.StaticFiles.ContentTypes;
using System.IO;

namespace InsideBankS.Server
{
    /// <summary>
    /// 파일 형식 재정의
    /// </summary>
    public class CustomContentTypeProvider : FileExtensionContentTypeProvider
    {
        public CustomContentTypeProvider()
        {
            // Throws if the ClientUpdate folder is missing. Extensions are collected once, so a
            // file type added after startup is not mapped until restart.
            var files = Directory.GetFiles(Configuration.AppDirectory + @"\ClientUpdate", "*", SearchOption.AllDirectories);
            FileInfo fi;
            foreach (string file in files)
            {
                fi = new FileInfo(file);
                if (!Mappings.ContainsKey(fi.Extension))
                    Mappings.Add(fi.Extension, "application/octet-stream"); //기본 mime type 목록에 없는 확장자(exe, msi 등)는 octet-stream으로 대응되도록 함.
            }
        }
    }
}
