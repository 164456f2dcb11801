/*
 * Manages IIS sites through Microsoft.Web.Administration: it checks that a site exists, creates
 * one, and stops or starts a site together with the application pool of the same name. Each method
 * opens its own ServerManager, so calls share no state and can come in any order. The
 * string-returning methods answer "OK" or a text beginning with "ERR:" instead of throwing.
 */
using System;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Data.Common;
using Microsoft.Web.Administration;

namespace PridaRen
{
    public static class IIS
    {
        public static bool IIS_SiteExists(string siteName)
        {
            // Any exception while opening the configuration or reading the site collection is
            // reported as false, the same answer as a missing site.
            try
            {
                ServerManager mgr = new ServerManager();
                return mgr.Sites[siteName] != null;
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
                ServerManager mgr = new ServerManager();
                // Adds a site with a binding on the given port. Nothing is written until
                // CommitChanges, and any exception from either call comes back as ERR: plus its
                // message.
                mgr.Sites.Add(siteName, path, port);
                mgr.CommitChanges();
                return "OK";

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
                ServerManager mgr = new ServerManager();

                Site site = mgr.Sites[siteName];

                if (site != null)
                {
                    if (site.State == ObjectState.Started)
                    {
                        // The site stop is committed before the pool is looked up. If no pool
                        // carries the site's name, the indexer gives null and Stop throws, but the
                        // site is already stopped.
                        site.Stop();
                        mgr.CommitChanges();

                        mgr.ApplicationPools[siteName].Stop();
                        mgr.CommitChanges();

                        return "OK";
                    }
                    else if (site.State == ObjectState.Stopped)
                    {
                        return "OK";
                    }
                }
                // Also reached for an existing site in any state other than Started or Stopped,
                // such as Starting or Stopping.
                return "ERR:Site inexistant";
            }
            catch(Exception ex)
            {
                return "ERR:x" + ex.Message;
            }                   
        }
        public static string IIS_SiteStart(string siteName)
        {
            try
            {
                ServerManager mgr = new ServerManager();
                Site site = mgr.Sites[siteName];

                if (site != null)
                {
                    if (site.State == ObjectState.Started)
                        return "OK";
                    if (site.State == ObjectState.Stopped)
                    {
                        // Mirrors the stop path: the site starts first, then the pool named after
                        // the site, each committed separately.
                        site.Start();
                        mgr.CommitChanges();

                        mgr.ApplicationPools[siteName].Start();
                        mgr.CommitChanges();

                        return "OK";
                    }
                }

                return "ERR:Site inexistant";
            }
            catch(Exception ex)
            {
                return "ERR:" + ex.Message;
            }          
        }
    }
}
