/*
 * Wraps the HTTP GET calls to a remote web service that reads settings, commands, a version string
 * and a service URL, and posts status and call-history objects as URL-encoded JSON. Every call
 * builds its URL with fitURL and urlenc, routes through the proxy stored by setProxy, and reads
 * the whole response body. Read calls expect the body wrapped as temp(...) and unwrap it before
 * checking it with IsThisAnError and deserializing it. The settings, commands, status and
 * call-history calls share one timeout counter, and enough timeouts in a row start an external
 * restart program.
 */
using log4net;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Impl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using PelteLin.NET;

namespace PelreRel.Impl
{
  public static class WSCom
  {
    /// <summary>
    /// Number of counted consecutive timeouts that triggers restartOCTI.
    /// </summary>
    public const int NOOFTIMEOUTSBEFORERESTART = 2;
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Shared by readSettings, readCommands, updateStatus and updateCallHistory. Timeouts are
    /// counted only once the value is 0 or more, so the starting -1 ignores timeouts until one of
    /// these calls has succeeded. For example, after a success (0), two timeouts in a row give 1
    /// and then 2, which triggers a restart and resets the count to 0.
    /// </summary>
    private static int countTimeouts = -1;

    /// <summary>
    /// Empty means addProxyIfNec leaves each request's proxy untouched. setProxy sets this field
    /// together with the next two.
    /// </summary>
    private static string proxyurl = "";
    private static string proxyuser = "";
    private static string proxypassword = "";

    /// <summary>
    /// Takes effect for every request built after the call, because addProxyIfNec reads these
    /// static fields each time.
    /// </summary>
    public static void setProxy(string proxy_url, string proxy_user, string proxy_pw)
    {
      log.Debug(string.Format("Setting proxy to url {0} for user {1}...",
        proxy_url, proxy_user));

      proxyurl = proxy_url;
      proxyuser = proxy_user;
      proxypassword = proxy_pw;
    }

    /// <summary>
    /// Returns null when the request fails, the body is empty or carries an error, or
    /// deserialization throws. All exceptions are logged here and not rethrown.
    /// </summary>
    public static OpenCTISettings readSettings(string url, string user, string password, int timeoutInMS, string octiversion) {
      OpenCTISettings settings = null;
      log.Debug("Reading Settings from " + url + " for " + user + "...");

      try {
        String s;

        // The password and the requested callback name temp go in the query string, and the
        // callback name is what the unwrapping step below searches for.
        var request = WebRequest.Create(fitURL(url) +
          "ReadSettings?participantId=" + urlenc(user) +
          "&password=" + urlenc(password) + "&callback=temp" + "&version=" + urlenc(octiversion));

        addProxyIfNec(request, "Reading Settings");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }

        // Takes the text after temp( and drops the last two characters, leaving the JSON inside
        // the callback wrapper.
        s = SWUtil.getStrFrom(s, "temp(", "");
        if (!string.IsNullOrEmpty(s))
          s = s.Left(s.Length - 2);

        if (string.IsNullOrEmpty(s))
          log.Error("Reading Settings from WS returns no result!");
        else
        {
          string msg_err = "";
          if (IsThisAnError(s, ref msg_err))
            log.Error("Reading Settings from WS failed with: " + msg_err);
          else
          {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The same converter is registered in every serializer here, so OpenCTI objects map
            // the same way in both directions.
            serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
            settings = new OpenCTISettings(serializer.Deserialize<List<OpenCTISetting>>(s));
          }
        }
        // Reached only when no exception was thrown, even if the body was empty or carried an
        // error, so any completed round trip resets the timeout streak.
        countTimeouts = 0;
      }
      catch (WebException wex)
      {
        if (wex.Status == WebExceptionStatus.Timeout)
        {
          // While the counter is still -1, no success has been seen and the timeout is not
          // counted.
          if (countTimeouts >= 0)
            countTimeouts ++;
          log.Error("Timeout " + countTimeouts + " at reading settings", wex);
          if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
          {
            countTimeouts = 0;
            log.Info("Restarting OCTI due to several timeouts...");
            restartOCTI();
          }
        }
        else
          log.Error("WebException reading Settings", wex);
      }
      catch (Exception ex)
      {
        log.Error("Error reading Settings from WS", ex);
      }

      return settings;
    }

    /// <summary>
    /// Works like readSettings, but sends a fixed version of 1.0 and deserializes a list of
    /// commands. Returns null on any failure.
    /// </summary>
    public static OpenCTICommands readCommands(string url, string user, string password, int timeoutInMS)
    {
      OpenCTICommands commands = null;
      try
      {
        String s;

        // The request uses the same temp callback, so the body is unwrapped the same way as for
        // settings.
        var request = WebRequest.Create(fitURL(url) +
          "ReadCommands?participantId=" + urlenc(user) +
          "&password=" + urlenc(password) + "&callback=temp" + "&version=1.0");

        addProxyIfNec(request, "Reading Commands");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }

        s = SWUtil.getStrFrom(s, "temp(", "");
        if (!string.IsNullOrEmpty(s))
          s = s.Left(s.Length - 2);

        if (string.IsNullOrEmpty(s))
          log.Error("Reading Commands from WS returns no result!");
        else
        {
          string msg_err = "";
          if (IsThisAnError(s, ref msg_err))
            log.Error("Reading Commands from WS failed with: " + msg_err);
          else
          {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
            commands = new OpenCTICommands(serializer.Deserialize<List<OpenCTICommand>>(s));
          }
        }
        countTimeouts = 0;
      }
      catch (WebException wex)
      {
        if (wex.Status == WebExceptionStatus.Timeout)
        {
          if (countTimeouts >= 0)
            countTimeouts++;
          log.Error("Timeout " + countTimeouts + " at reading Commands", wex);
          if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
          {
            countTimeouts = 0;
            log.Info("Restarting OCTI due to several timeouts...");
            restartOCTI();
          }
        }
        else
          log.Error("WebException reading Commands", wex);
      }
      catch (Exception ex)
      {
        log.Error("Error reading Commands from WS", ex);
      }

      return commands;
    }

    /// <summary>
    /// Returns true only when the service answered without an exception. The body is only logged
    /// and is not checked with IsThisAnError.
    /// </summary>
    public static bool updateStatus(OpenCTIObject obj, string url, string user, int timeoutInMS) {
      bool ret = false;
      log.Debug("Updating Status at " + url + " for " + user + "...");
      obj.logMe("");
      try
      {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
        // Each + in the JSON becomes %2B before the whole string is URL-encoded again for the obj
        // parameter.
        string json = serializer.Serialize(obj).Replace("+","%2B");
        log.Debug("Updating Status: " + json);
        String s;
      
        var request = WebRequest.Create(fitURL(url) +
          "UpdateStatus?participantId=" + urlenc(user) + "&obj=" + urlenc(json) + "&version=1.0");

        addProxyIfNec(request, "Updating Status");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }
        log.Debug("Updating Status returns: " + s);
        ret = true;
        countTimeouts = 0;
      }
      catch (WebException wex)
      {
        if (wex.Status == WebExceptionStatus.Timeout)
        {
          if (countTimeouts >= 0)
            countTimeouts++;
          log.Error("Timeout " + countTimeouts + " at updating status", wex);
          if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
          {
            countTimeouts = 0;
            log.Info("Restarting OCTI due to several timeouts...");
            restartOCTI();
          }
        }
        else
          log.Error("WebException updating Status", wex);
      }
      catch (Exception ex)
      {
        log.Error("Error updating Status on WS", ex);
      }

      return ret;
    }

    /// <summary>
    /// Builds a new proxy for each request from the shared fields. Credentials are attached only
    /// when a proxy user is set. fct2log only labels the debug message.
    /// </summary>
    private static void addProxyIfNec(WebRequest request, string fct2log)
    {
      if (!string.IsNullOrEmpty(proxyurl))
      {
        WebProxy proxy = new WebProxy(proxyurl);
        if (!string.IsNullOrEmpty(proxyuser))
        {
          proxy.Credentials = new NetworkCredential(proxyuser, proxypassword);
          log.Debug(string.Format("{2} request uses proxy {0} for user {1}.",
            proxyurl, proxyuser, fct2log));
        }
        else
          log.Debug(string.Format("{1} request uses proxy {0} without credentials.",
            proxyurl, fct2log));
        request.Proxy = proxy;
      }
    }

    /// <summary>
    /// Works like updateStatus but serializes the call without the + replacement. It also returns
    /// true on any completed response and shares the same timeout counter.
    /// </summary>
    public static bool updateCallHistory(OpenCTIObject_Call call, string url, string user, int timeoutInMS)
    {
      bool ret = false;
      log.Debug("Updating CallHistory at " + url + " for " + user+ ". Adding call "+call.SmallInfo() + "...");

      try
      {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
        string json = serializer.Serialize(call);
        String s;

        var request = WebRequest.Create(fitURL(url) +
          "UpdateCallHistory?participantId=" + urlenc(user) + "&obj=" + urlenc(json) + "&version=1.0");

        addProxyIfNec(request, "Updating CallHistory");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }
        log.Debug("Updating CallHistory returns: " + s);
        ret = true;
        countTimeouts = 0;
      }
      catch (WebException wex)
      {
        if (wex.Status == WebExceptionStatus.Timeout)
        {
          if (countTimeouts >= 0)
            countTimeouts++;
          log.Error("Timeout " + countTimeouts + " at updating CallHistory", wex);
          if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
          {
            countTimeouts = 0;
            log.Info("Restarting OCTI due to several timeouts...");
            restartOCTI();
          }
        }
        else
          log.Error("WebException updating CallHistory", wex);
      }
      catch (Exception ex)
      {
        log.Error("Error updating CallHistory on WS", ex);
      }

      return ret;
    }

    /// <summary>
    /// Returns true when s is null or empty, or when it starts exactly with { "result": false.
    /// Other text returns false, even if it is not valid JSON. On an error, errmsg gets the text
    /// between that prefix and the last two characters, with one leading comma removed and the rest
    /// trimmed.
    /// </summary>
    public static bool IsThisAnError(string s, ref string errmsg) {
      bool ret = false;
      errmsg = "";
      try
      {
        if (!string.IsNullOrEmpty(s))
        {
          if (s.IndexOf("{ \"result\": false") == 0)
          {
            ret = true;
            // For example, s = { "result": false, oops } has length 25 and the prefix has length
            // 17, so errorLength is 7 and Substring(17, 6) gives ", oops". The leading comma is
            // then dropped and the rest trimmed, which leaves oops.
            int errorLength = s.Length - "{ \"result\": false".Length - 1;
            // When the body is only the prefix plus one character or less, the result is still an
            // error but errmsg stays empty.
            if (errorLength > 0)
            {
              errmsg = s.Substring("{ \"result\": false".Length, errorLength - 1);
              if (errmsg.Left(1) == ",")
                errmsg = errmsg.Right(errmsg.Length - 1).Trim();
              else
                errmsg = errmsg.Trim();
            }
          }
        }
        else
          ret = true;
      }
      catch (Exception ex)
      {
        log.Error("Error determining returning error", ex);
      }
      return ret;
    }

    /// <summary>
    /// Returns an empty string on any failure. Unlike the calls above, it never touches the timeout
    /// counter, so its timeouts never trigger a restart.
    /// </summary>
    public static string version(string url, int timeoutInMS, string octiversion)
    {
      string version_str = "";
      log.Debug("Reading Version from " + url + "...");

      try
      {
        String s;

        var request = WebRequest.Create(fitURL(url) +
          "Version?callback=&version=" + urlenc(octiversion));

        addProxyIfNec(request, "Reading Version");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }

        // The response is unwrapped as temp(...) the same way as the other read calls.
        s = SWUtil.getStrFrom(s, "temp(", "");
        if (!string.IsNullOrEmpty(s))
          s = s.Left(s.Length - 2);

        if (string.IsNullOrEmpty(s))
          log.Error("Reading Version from WS returns no result!");
        else
        {
          string msg_err = "";
          if (IsThisAnError(s, ref msg_err))
            log.Error("Reading Version from WS failed with: " + msg_err);
          else
          {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The unwrapped body is deserialized as a JSON string value, not as an object.
            version_str = serializer.Deserialize<string>(s);
          }
        }
      }
      catch (Exception ex)
      {
        log.Error("Error reading  Version from WS", ex);
      }

      return version_str;
    }

    /// <summary>
    /// Asks the service at url for the service address of this user and returns it, or an empty
    /// string on failure. Its timeouts are not counted toward a restart.
    /// </summary>
    public static string getWSURL(string url, string user, int timeoutInMS, string octiversion) {
      string ws_url = "";
      log.Debug("Reading WS URL from SwitchWS " + url + " for " + user + "...");

      try
      {
        String s;

        var request = WebRequest.Create(fitURL(url) +
          "GtAdU?participantId=" + urlenc(user) + "&version=" + urlenc(octiversion));

        addProxyIfNec(request, "Reading WS URL");

        request.Method = "GET";
        request.Timeout = timeoutInMS;

        var response = request.GetResponse();

        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          s = reader.ReadToEnd();
        }

        s = SWUtil.getStrFrom(s, "temp(", "");
        if (!string.IsNullOrEmpty(s))
          s = s.Left(s.Length - 2);

        if (string.IsNullOrEmpty(s))
          log.Error("Reading WS URL from SwitchWS returns no result!");
        else if (s.ToLower() == "null")
          log.Error("User " + user + " seems not to be registered on SwitchWS yet.");
        else
        {
          string msg_err = "";
          if (IsThisAnError(s, ref msg_err))
            log.Error("Reading WS URL from SwitchWS failed with: " + msg_err);
          else
          {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ws_url = serializer.Deserialize<string>(s);
          }
        }
      }
      catch (Exception ex)
      {
        log.Error("Error reading  WS URL from SwitchWS", ex);
      }

      return ws_url;
    }

    /// <summary>
    /// Starts an executable one directory above this assembly's folder with the argument
    /// /restartocti and does not wait for it. A failure to start it is only logged.
    /// </summary>
    public static void restartOCTI() {
    try
    {
        string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string restartpath = Path.Combine(path, "../DALRIVIKTerminate.exe");
        Process.Start(restartpath, "/restartocti");
    }
      catch (Exception ex) {
        log.Error("Error initiating OCTI restart", ex);
      }
    }

    /// <summary>
    /// Encodes query values with HttpUtility, so spaces become + and reserved characters become %XX
    /// escapes.
    /// </summary>
    public static string urlenc(string s)
    {
      return HttpUtility.UrlEncode(s);
    }

    /// <summary>
    /// Trims the text and makes sure it ends with a slash, so an endpoint name can be appended
    /// directly. For example, " abc " becomes abc/. A null url throws, which every caller catches
    /// inside its own try block.
    /// </summary>
    public static string fitURL(string url)
    {
      string ret = url.Trim();
      if (!ret.EndsWith("/"))
        ret += "/";
      return ret;
    }

  } //class
}
