using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Collections.Generic;
using System.IO;

namespace WebHelper
{
    public class Web
    {
        #region 字段

        IWebDriver driver = null;

        /// <summary>
        /// Selects the browser: 0 is PhantomJS, 1 is Chrome and 2 is Firefox. See CreateDriver.
        /// </summary>
        int WebDriverType = 1;


        string sUserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/81.0.4044.9 Safari/537.36";

        /// <summary>
        /// In seconds. Only PhantomJS receives it, as its resource timeout.
        /// </summary>
        int iTimeOut = 120;

        /// <summary>
        /// 不弹出命令行窗口，启用无界面浏览器
        /// </summary>
        bool bHeadLess = false;

        /// <summary>
        /// 是否加载图片
        /// </summary>
        bool bShowImg = true;

        /// <summary>
        /// Cookie
        /// </summary>
        public string sCookies = "";


        /// <summary>
        /// 是否启用代理
        /// </summary>
        public bool bProxy = false;

        /// <summary>
        /// 代理服务器地址
        /// </summary>
        public string sProxyIP = "203.0.113.10";

        /// <summary>
        /// 代理服务器端口
        /// </summary>
        public string sProxyPort = "80";

        /// <summary>
        /// 代理服务器用户名
        /// </summary>
        public string sProxyUserName = "";

        /// <summary>
        /// 代理服务器密码
        /// </summary>
        public string sProxyPassWord = "";



        #endregion

        #region 初始化

        public Web(int iType)
        {
            this.WebDriverType = iType;
        }

        #endregion

        #region 销毁

        /// <summary>
        /// The finalizer also shuts the browser down, so an instance that is never disposed
        /// explicitly does not leave a driver process running forever.
        /// </summary>
        ~Web()
        {
            this.DisposableWebDirver();
        }

        /// <summary>
        /// Close, Quit and Dispose each sit in their own try, so a failure in one still lets the
        /// others run. The finally always clears the field, which makes repeated calls harmless.
        /// </summary>
        public void DisposableWebDirver()
        {
            try
            {
                if (driver != null)
                {
                    try
                    {
                        driver.Close();
                    }
                    catch
                    {

                    }
                    try
                    {
                        driver.Quit();
                    }
                    catch
                    {

                    }
                    try
                    {
                        driver.Dispose();
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
            finally
            {
                driver = null;
            }
        }

        #endregion

        #region 公共方法


        #region Cookie处理

        /// <summary>
        /// 获取当前页面cookie
        /// </summary>
        /// <returns>cookie</returns>
        public string GetCookie()
        {
            // Builds "name=value;" for every cookie, so a non-empty result always ends with ';',
            // which matches the format that SetCookie splits.
            string cookies = "";
            // Throws if no page has been opened yet, because the driver is only created by Get or
            // GotoUrl.
            var CookiesLst = driver.Manage().Cookies.AllCookies;
            for (int i = 0; i < CookiesLst.Count; i++)
            {
                cookies += CookiesLst[i].Name + "=" + CookiesLst[i].Value + ";";
            }
            return cookies;
        }

        /// <summary>
        /// 设置Cookie
        /// </summary>
        public void SetCookie(string sCookie,string sUrl)
        {
            // Only runs when sCookie is non-empty. The page is opened first
            // because cookies can only be added for the domain currently loaded.
            if (sCookie != "")
            {
                driver.Url = sUrl;
                // Expects "name=value;name=value". Items without exactly one '=' are skipped,
                // including empty items from a trailing ';' and values that themselves contain
                // '='.
                string[] ArrCookie = sCookie.Split(';');
                foreach (var strCookie in ArrCookie)
                {
                    var ArrCookieItem = strCookie.Split('=');
                    if (ArrCookieItem.Length == 2)
                    {
                        OpenQA.Selenium.Cookie ck = new OpenQA.Selenium.Cookie(ArrCookieItem[0].Trim(), ArrCookieItem[1].Trim());
                        driver.Manage().Cookies.AddCookie(ck);
                    }
                } 
            }
        }

        #endregion


        #region 请求

        public string Get(string sUrl, string sCode, string sJS)
        {
            // The URL is decoded before navigation, so callers may pass it encoded. An already
            // decoded URL containing '%' or '+' will be changed by this.
            sUrl = System.Web.HttpUtility.UrlDecode(sUrl);
            string html = string.Empty;
            // Allows exactly one retry: the first failure sets this flag and loops again, and a
            // second failure returns an empty string instead of throwing.
            var bErrorAgain = false;
            do
            {
                if (driver == null)
                {
                    // The driver is created lazily on first use and kept for later calls. It also
                    // becomes null again after DisposableWebDirver.
                    driver = CreateDriver();
                }
                try
                {
                    driver.Navigate().GoToUrl(sUrl);
                    var wait = new OpenQA.Selenium.Support.UI.WebDriverWait(driver, TimeSpan.FromSeconds(10));//等待指定元素出现等待判断  
                    var executor = (IJavaScriptExecutor)driver;

                    if (!string.IsNullOrEmpty(sJS))
                    {
                        // Script errors and wait timeouts are ignored so that the page source is
                        // returned even when the custom script fails.
                        try
                        {
                            executor.ExecuteScript(sJS); //执行自定义在JS
                            // Waits up to 10 seconds for jQuery.active to reach 0. On a page
                            // without jQuery the script throws, the catch swallows it, and the
                            // page source is still read.
                            wait.Until(driver => (((IJavaScriptExecutor)driver).ExecuteScript("return jQuery.active").ToString() == "0"));    //等待只执行完成JS方法
                        }
                        catch (Exception)
                        {

                        }
                    }
                    html = driver.PageSource;
                }
                catch (Exception ex)
                {
                    // When the exception carries this HResult the browser session is torn down and
                    // a fresh driver is built before the retry, so the second attempt never reuses
                    // that driver.
                    if (ex.HResult == -2146233088)
                    {
                        this.DisposableWebDirver();
                        this.driver = this.CreateDriver();
                    }
                    if (!bErrorAgain)
                    {
                        bErrorAgain = true;
                        continue;
                    }
                    html = "";
                }
                // Success, and the second failure, both leave the loop here, so it runs at most
                // twice.
                break;

            } while (true);
            return html;
        }


        public void GotoUrl(string sUrl)
        {
            sUrl = System.Web.HttpUtility.UrlDecode(sUrl);
            if (driver == null)
            {
                driver = CreateDriver();
            }
            driver.Navigate().GoToUrl(sUrl);
        }
        #endregion

        #endregion

        #region 私有方法


        private IWebDriver CreateDriver()
        {

            // 0 selects PhantomJS, 1 selects Chrome and 2 selects Firefox. Any other value builds
            // PhantomJS and stores 0.
            switch (WebDriverType)
            {
                case 0:
                    return CreatePhantomJSDriver();
                case 1:
                    return CreateChromeDriver();
                case 2:
                    return CreateFirefoxDriver();
                default:
                    WebDriverType = 0;
                    return CreatePhantomJSDriver();
            }
        }

        private IWebDriver CreatePhantomJSDriver()
        {
            // Every driver executable is looked up under Selenium\ in the current working
            // directory, not the assembly folder.
            if (File.Exists(Environment.CurrentDirectory + "\\Selenium\\phantomjs.exe") == false)
            {
                throw new ApplicationException("不支持Chrome，请联系我们");
            }

            var options = new OpenQA.Selenium.PhantomJS.PhantomJSOptions();

            options.AddAdditionalCapability("takesScreenshot", false);
            options.AddAdditionalCapability("cssSelectorsEnabled", false);
            options.AddAdditionalCapability("phantomjs.page.settings.userAgent", sUserAgent);
            options.AddAdditionalCapability("phantomjs.page.settings.loadImages", bShowImg);
            options.AddAdditionalCapability("phantomjs.page.settings.resourceTimeout", iTimeOut);
            options.AddAdditionalCapability("phantomjs.page.settings.javascriptCanOpenWindows", false);
            options.AddAdditionalCapability("phantomjs.page.settings.javascriptCanCloseWindows", false);
            options.AddAdditionalCapability("phantomjs.page.settings.webSecurityEnabled", false);
            options.AddAdditionalCapability("phantomjs.page.settings.XSSAuditingEnabled", true);

            var service = OpenQA.Selenium.PhantomJS.PhantomJSDriverService.CreateDefaultService(Environment.CurrentDirectory + "\\Selenium\\");
            // With bHeadLess false, PhantomJS shows its console window. Chrome and Firefox hide
            // theirs in all cases.
            service.HideCommandPromptWindow = this.bHeadLess;
            service.LoadImages = this.bShowImg;
            service.IgnoreSslErrors = false;
            service.DiskCache = true;
            service.LocalStoragePath = Path.Combine(Environment.CurrentDirectory, "Selenium", "Cache");

            if (bProxy)
            {
                // Proxy credentials are passed as "user:password", so with empty fields the value
                // is ":".
                service.Proxy = sProxyIP + ":" + sProxyPort;
                service.ProxyAuthentication = sProxyUserName + ":" + sProxyPassWord;
            }
            return new OpenQA.Selenium.PhantomJS.PhantomJSDriver(service, options, TimeSpan.FromSeconds(30));
        }

        private IWebDriver CreateChromeDriver()
        {
            if (File.Exists(Environment.CurrentDirectory + "\\Selenium\\chromedriver.exe") == false)
            {
                throw new ApplicationException("不支持Chrome，请联系我们");
            }
            var options = new OpenQA.Selenium.Chrome.ChromeOptions();
            // Adds the user agent and the sandbox and GPU switches. Some of these are repeated
            // below with a "--" prefix.
            options.AddArguments(new List<string>() { "no-sandbox", "disable-gpu", "user-agent=" + sUserAgent });
            if (bHeadLess)
            {
                options.AddArgument("headless");
            }
            options.AddArgument("--disable-popup-blocking"); //禁用弹出窗口拦截
            options.AddArgument("--disable-gpu");
            options.AddArgument("--disable-dev-shm-usage");
            options.AddArgument("--disable-setuid-sandbox");
            options.AddArgument("--no-sandbox");
            options.AddArgument("--no-zygote");
            options.AddUserProfilePreference("disable-popup-blocking", "true");
            if (bShowImg)
            {
                // Chrome content setting: 1 allows images and 2 blocks them.
                options.AddUserProfilePreference("profile.default_content_setting_values.images", 1); // 1-加载图片，2-不加载图片
            }
            else
            {
                options.AddUserProfilePreference("profile.default_content_setting_values.images", 2); // 1-加载图片，2-不加载图片
            }

            //服务方式启动，PC上如果一个一个启动会很慢
            var service = OpenQA.Selenium.Chrome.ChromeDriverService.CreateDefaultService(Environment.CurrentDirectory + "\\Selenium\\");
            service.HideCommandPromptWindow = true;//隐藏命令窗口



            if (bProxy)
            {
                // The same host and port are used for HTTP and HTTPS. Proxy credentials are not
                // passed to Chrome.
                Proxy proxy = new Proxy();
                proxy.Kind = ProxyKind.Manual;
                proxy.IsAutoDetect = false;
                proxy.HttpProxy = sProxyIP + ":" + sProxyPort;
                proxy.SslProxy = sProxyIP + ":" + sProxyPort;
                options.Proxy = proxy;
            }

            return new ChromeDriver(service, options);
        }

        private IWebDriver CreateFirefoxDriver()
        {
            if (File.Exists(Environment.CurrentDirectory + "\\Selenium\\geckodriver.exe") == false)
            {
                throw new ApplicationException("不支持Firefox，请联系我们");
            }


            var service = OpenQA.Selenium.Firefox.FirefoxDriverService.CreateDefaultService(Environment.CurrentDirectory + "\\Selenium\\");
            service.HideCommandPromptWindow = true;//隐藏命令窗口 

            OpenQA.Selenium.Firefox.FirefoxProfile profile = new OpenQA.Selenium.Firefox.FirefoxProfile();


            if (bShowImg)
            {
                // Firefox permission value: 1 allows images and 2 blocks them. It mirrors the
                // Chrome setting above.
                profile.SetPreference("permissions.default.image", 1);
            }
            else
            {
                profile.SetPreference("permissions.default.image", 2);
            }


            //屏蔽所有日志
            profile.SetPreference("webdriver.log.browser.ignore", true);
            profile.SetPreference("webdriver.log.driver.ignore", true);
            profile.SetPreference("webdriver.log.profiler.ignore", true);
            profile.SetPreference("webdriver.log.init", false);
            profile.SetPreference("webdriver.log.driver.level", "OFF");

            //设置useragent
            profile.SetPreference("general.useragent.override", sUserAgent);
            //设置窗口个数
            profile.SetPreference("dom.popup_maximum", 0);

            //代理设置
            profile.SetPreference("network.proxy.type", Convert.ToInt32(this.bProxy));
            profile.SetPreference("network.proxy.http", sProxyIP);
            profile.SetPreference("network.proxy.http_port", Convert.ToInt32(sProxyPort));
            profile.SetPreference("network.proxy.ssl", sProxyIP);
            profile.SetPreference("network.proxy.ssl_port", Convert.ToInt32(sProxyPort));
            profile.SetPreference("username", sProxyUserName);
            profile.SetPreference("password", sProxyPassWord);
            profile.SetPreference("network.proxy.share_proxy_settings", true);
            profile.SetPreference("network.proxy.no_proxies_on", "localhost");


            if (bShowImg)
            {
                profile.SetPreference("network.image.imageBehavior", 1); //什么也不做,当然这个是默认值
            }
            else
            {
                profile.SetPreference("network.image.imageBehavior", 2); //阻止加载图片
            }

            var oOptions = new OpenQA.Selenium.Firefox.FirefoxOptions();
            oOptions.Profile = profile;
            if (this.bHeadLess)
            {
                oOptions.AddArguments(new string[] { "--headless" });
            }

            // The driver is given 30 seconds per command, matching the PhantomJS driver.
            return new OpenQA.Selenium.Firefox.FirefoxDriver(service, oOptions, new System.TimeSpan(0, 0, 30));
        }

        #endregion
    }
}
