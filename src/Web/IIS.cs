/*
 * Manages IIS sites through Microsoft.Web.Administration and reports "OK" or "ERR:"-prefixed text
 * instead of throwing. Each call opens its own ServerManager. Start and stop act on the site and
 * then on the application pool of the same name, committing after each step.
 */
using Microsoft.Web.Administration;
using System;
namespace PridaRen.Web
{
	public static class IIS
	{
		public static bool IIS_SiteExists(string siteName)
		{
			try
			{
				// Any failure to read the configuration is reported as no site.
				return (new ServerManager().Sites[siteName]) != null;
			}
			catch
			{
				return false;
			}
		}
		public static string IIS_SiteCreate(string siteName, string path, int port)
		{
			try
			{
				var sm = new ServerManager();
				// Adds a site serving the physical path on the given port; any error comes back as
				// ERR: text.
				sm.Sites.Add(siteName, path, port);
				sm.CommitChanges();
				return ("OK");
			}
			catch (Exception ex)
			{
				return "ERR:" + ex.Message;
			}
		}
		public static string IIS_SiteStop(string siteName)
		{
			try
			{
				var sm = new ServerManager();
				var siteTest = sm.Sites[siteName];
				if (siteTest != null)
				{
					if (siteTest.State == ObjectState.Started)
					{
						siteTest.Stop();
						sm.CommitChanges();
						// The site change is committed before the pool is stopped, so a pool error
						// is reported after the site is already stopped.
						sm.ApplicationPools[siteName].Stop();
						sm.CommitChanges();
						return "OK";
					}
					else if (siteTest.State == ObjectState.Stopped)
					{
						return "OK";
					}
				}
				// Reached when the site is missing and when it is neither Started nor Stopped.
				return "ERR:Site inexistant";
			}
			catch (Exception ex)
			{
				return "ERR:x" + ex.Message;
			}
		}
		public static string IIS_SiteStart(string siteName)
		{
			try
			{
				var sm = new ServerManager();
				var siteTest = sm.Sites[siteName];
				if ((siteTest != null) && (siteTest.State == ObjectState.Started))
					return "OK";
				if ((siteTest != null) && (siteTest.State == ObjectState.Stopped))
				{
					siteTest.Start();
					sm.CommitChanges();
					// Starts the same-named pool only after the site start is committed.
					sm.ApplicationPools[siteName].Start();
					sm.CommitChanges();
					return "OK";
				}
				
				// Also returned when the site exists but is in a transitional state.
				return "ERR:Site inexistant";
			}
			catch (Exception ex)
			{
				return "ERR:" + ex.Message;
			}
		}
	}
}
