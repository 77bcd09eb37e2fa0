/*
 * Supplies the issuer and signing keys from an OpenID Connect configuration to OWIN JWT
 * validation. The constructor and every read of Issuer or SecurityKeys call RetrieveMetadata
 * first. RetrieveMetadata takes the write lock and overwrites both cached fields from the
 * ConfigurationManager. The getters then return the fields under the read lock, so neither is read
 * while a write is in progress.
 */
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security.Jwt;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraroTra
{
  public class OpenIdConnectCachingSecurityKeyProvider : IIssuerSecurityKeyProvider
  {
    public ConfigurationManager<OpenIdConnectConfiguration> _configManager;
    private string _issuer;
    private ICollection<SecurityKey> _keys;
    private readonly ReaderWriterLockSlim _synclock = new ReaderWriterLockSlim();

    public OpenIdConnectCachingSecurityKeyProvider(ConfigurationManager<OpenIdConnectConfiguration> configurationManager)
    {
      _configManager = configurationManager;
      RetrieveMetadata();
    }

    /// <summary>
    /// Gets the issuer the credentials are for.
    /// </summary>
    /// <value>
    /// The issuer the credentials are for.
    /// </value>
    public string Issuer
    {
      get
      {
        RetrieveMetadata();
        _synclock.EnterReadLock();
        try
        {
          return _issuer;
        }
        finally
        {
          _synclock.ExitReadLock();
        }
      }
    }

    /// <summary>
    /// Gets all known security tokens.
    /// </summary>
    /// <value>
    /// All known security tokens.
    /// </value>
    public IEnumerable<SecurityKey> SecurityKeys
    {
      get
      {
        RetrieveMetadata();
        _synclock.EnterReadLock();
        try
        {
          return _keys;
        }
        finally
        {
          _synclock.ExitReadLock();
        }
      }
    }

    private void RetrieveMetadata()
    {
      _synclock.EnterWriteLock();
      try
      {
        // Task.Run runs the async fetch on the thread pool before blocking on Result, so the
        // awaited work does not need the caller's synchronization context. The
        // ConfigurationManager decides whether to return its cached copy or refetch.
        OpenIdConnectConfiguration config = Task.Run(_configManager.GetConfigurationAsync).Result;
        _issuer = config.Issuer;
        _keys = config.SigningKeys;
      }
      finally
      {
        _synclock.ExitWriteLock();
      }
    }
  }
}
