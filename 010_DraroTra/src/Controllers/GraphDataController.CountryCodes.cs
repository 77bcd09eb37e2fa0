/*
 * Builds a case-insensitive map from each user profile's email address to that profile's country
 * code, reading only profiles with a non-null email from the given database context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using CsvHelper;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using DraroTra.EFContext.Application;
using DraroTra.Models;
using Microsoft.Owin.Security;
using Microsoft.Owin;
using DraroTra.EFModels;
using DraroTra.Models.GraphData;
using NodaTime;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NodaTime.Extensions;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        private static Dictionary<string, string> GetCountryCodesByEmail(ApplicationDbContext context)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Selecting just the two columns keeps each loaded row small, and the foreach runs the
            // query once.
            foreach (var profile in context.UserProfiles
                .Where(a => a.EmailAddress != null)
                .Select(a => new { a.EmailAddress, a.CountryCode }))
            {
                // This skips duplicate emails, including ones that differ only in case, so Add
                // never throws. The first profile read wins, and without an OrderBy that choice is
                // not fixed.
                if (!result.ContainsKey(profile.EmailAddress))
                {
                    result.Add(profile.EmailAddress, profile.CountryCode);
                }
            }
            return result;
        }
    }
}
