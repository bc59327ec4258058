/*
 * Holds HTML page text as constants with @-prefixed placeholder words such as @title, @head,
 * @body, @detail, @link, @href and @name, and the constants themselves do no substitution.
 * htmlForm is the full page shell with the shared style classes, and the other constants are
 * fragments built from those classes to sit in its @body. Relative links and script sources in
 * them come back to the server as paths that HttpService resolves to files or page methods.
 */
namespace NHhttpShare.Libs.http
{
    public class htmlConst
    {
        /// <summary>
        /// The style sheet defines the utility classes the fragments use (center, p10, w50,
        /// defback-light and so on) and the progress, bar and percent rules for the upload form;
        /// the media rules narrow w50 and w75 to 75% below 1120px and to 95% below 790px.
        /// </summary>
        public const string htmlForm = "<html lang=\"en\">" +
            "<head>" +
            "<meta name=\"viewport\" content=\"width=device-width\" />" +
            "<link rel=\"icon\" href=\"favicon.ico\" />" +
            "<title>@title</title>" +
                "<style>" +
                "body{" +
                    "background-color:#ccc;" +
                    "margin:0;padding:0;" +
                    "font-family:Arial" +
                    "}" +
                "tr:nth-child(even) {background: #ddd}" +
                "table{" +
                    "width:100%" +
                    "}" +
                    "tr{" +
                        "height:30px" +
                        "}" +
                ".centerfix{ margin-top:20px; margin-left:auto; margin-right:auto;}"+
                ".f10{font-size:10px;}"+
                ".f12{font-size:12px;}"+
                ".w50{width:50%}"+
                ".w75{width:75%}"+
                ".w100{width:100%}"+
                ".center{text-align:center;margin-left:auto;margin-right:auto;}"+
                ".p10{padding:10px;}"+
                ".pt10{padding-top:10px;}"+
                ".defback{background-color:#bbb}" +
                ".defback-light{background-color:#eee}" +
                ".but,button{"+
                    "cursor:pointer;"+
                    "padding:15px 10px; "+
                    "border-radius:5px;"+
                    "width:200px; "+
                    "margin:5px 0px;"+
                    "}" +
                    "button:hover{" +
                    "background-color:#aaa;" +
                    "}" +
                    ".mb10{margin-bottom:10px}" +
                    "input{padding:5px; border-radius:5px;}"+
                ".progress {"+
                    "margin-left: auto;"+
                    "margin-right: auto;"+
                    "position: relative;"+
                    "width: 200px;"+
                    "border: 1px solid black;"+
                    "padding: 1px;"+
                    "border-radius: 3px;"+
                    "background-color: rgba(0, 0, 0, 0.19);"+
                "}"+
                ".percent {"+
                    " position:absolute;"+
                    "display:inline-block;top:3px;"+
                    " left:45%; "+
                "}"+
                ".bar {"+
                    "background-color: #B4F5B4;"+
                    " width:0%;"+
                    " height:20px;"+
                    " border-radius: 3px;"+
                "}"+
                "@media only screen and (max-width: 1120px) {" +
                ".w50,.w75{width:75%;}" +
                "@media only screen and (max-width: 790px) {"+
                    ".w50,.w75{width:95%;}" +
                "}</style>" +
            "</head>" +
            "<body>" +
                "<div class=\"center p10 defback\"><h1>@head</h1></div>" +
                    "@body" +
            "</body>" +
            "</html>";
        /// <summary>
        /// The button links are request paths that HttpService turns into method names such as
        /// "uploadfiles", "Folders" and "Links", matched case-sensitively.
        /// </summary>
        public const string DefaultPage = "<div class=\"centerfix center p10 defback-light w50\">" +
            "<h2>What to do?</h2>"+
            "<a class=\"but\" href=\"/uploadfiles\"><button>Upload Files</button></a><br />"+
            "<a class=\"but\" href=\"/Folders\"><button>Show shared files</button></a><br />"+
            "<a class=\"but\" href=\"/Links\"><button>Show shared links</button></a><br />"+
            "<p class=\"f10\">Sample Studio 2021</p>"+
            "</div>";
        /// <summary>
        /// Posts the multipart fields "foldername" and "files" to /upfiles; the three script names
        /// are relative, so their requests reach the file lookup on disk or among embedded
        /// resources.
        /// </summary>
        public const string UploadPage = "<form enctype=\"multipart/form-data\" method=\"post\" action=\"/upfiles\" class=\"centerfix center p10 defback-light w50\">" +
                "<h2>Select files and a name to save<br><a class=\"f12\" href='/'>Back to main page</a></h2>" +
                "<br /><input name=\"foldername\" required placeholder=\"Folder Name\" type=\"text\"/>" +
                "<br /><input name=\"files\" multiple required class=\"center p10 mb10\" style=\"padding-left:75px;\" type=\"file\" />" +

                "<br /><button class=\"subbut\" type=\"submit\">Submit</button><div class=\"progress\"><div class=\"bar\"></div><div class=\"percent\">0%</div></div>" +

                "<br /><p class=\"f10\">Sample Studio 2021</p>" +
            "</form>" +
            "<script src=\"jquery.min.js\"></script><script src=\"jquery.form.js\"></script><script src=\"up.js\"></script>";
        public const string detail = "<div class=\"centerfix center p10 defback-light w50\">" +
            "<h2>@detail</h2></div>";
        public const string detailLink = "<div class=\"centerfix center p10 defback-light w50\">" +
            "<h2>@detail</h2>" +
            "@link" +
            "</div>";
        /// <summary>
        /// Same box as detail with a small footer line under the heading.
        /// </summary>
        public const string detailAd = "<div class=\"centerfix center p10 defback-light w50\">" +
            "<h2>@detail</h2>" +
            "<p class=\"f10\">Sample Studio 2021</p>" +
            "</div>";
        public const string link = "<a href='@href'>@name</a>";
        public const string linkF12 = "<a class=\"f12\" href='@href'>@name</a>";
    }
}
