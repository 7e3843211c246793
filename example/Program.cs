using System;
using WebHelper;

// Usage: Example TYPE URL [JS] [COOKIES]
// TYPE: 0 PhantomJS, 1 Chrome, 2 Firefox. COOKIES: "name=value;name=value".
class Program
{
    static void Main(string[] args)
    {
        var web = new Web(int.Parse(args[0]));
        string url = args[1];
        Console.WriteLine(web.Get(url, "", args.Length > 2 ? args[2] : ""));
        if (args.Length > 3)
        {
            web.SetCookie(args[3], url);
            web.GotoUrl(url);
        }
        Console.WriteLine(web.GetCookie());
        web.DisposableWebDirver();
    }
}
