/*
 * Reads and writes name/value settings rows through the given database context, looking each row
 * up by exact name.
 */
using System;
using System.Linq;

namespace DraroTra.Logic
{
    public static class TesSettingsHelper
    {
        /// <summary>
        /// Reports whether a row named name exists. Only on a match does it overwrite value, so the
        /// caller's existing value stays as it was when the name is absent.
        /// </summary>
        public static bool GetValueByName( EFContext.Application.ApplicationDbContext context, string name, ref string value )
        {
            bool bResult = false;
            var tesSetting = context.TesSettings.Where( a => a.Name == name ).FirstOrDefault();
            if( tesSetting != null )
            {
                bResult = true;
                value = tesSetting.Value;
            }
            return( bResult );
        }

        /// <summary>
        /// Upserts by name. A missing row is inserted with a new GUID string as Id, and an existing
        /// row has its Value replaced. Either way the context is saved right away.
        /// </summary>
        public static void UpdateValueByName( EFContext.Application.ApplicationDbContext context, string name, string value )
        {
            var tesSetting = context.TesSettings.Where( a => a.Name == name ).FirstOrDefault();
            if( tesSetting == null )
            {
                tesSetting = new EFModels.TesSetting()
                {
                    Id = System.Guid.NewGuid().ToString(),
                    Name = name,
                    Value = value
                };
                context.TesSettings.Add( tesSetting );
                context.SaveChanges();
            }
            else
            {
                tesSetting.Value = value;
                context.SaveChanges();
            }
        }
    }
}
