/*
 * Reads, verifies and stores the application's license state in the UserSettings table. A license
 * key is a Base64 payload and a Base64 signature joined by '|'. VerifySignature checks the
 * signature against an embedded RSA public key, and the payload decodes to UTF-8 KEY=value pairs
 * separated by ';'. RegisterLicense verifies a key, rejects it when its EXP date falls before this
 * build's date, then stores it under LicenseKey and drops any FreeKey row; RegisterFree does the
 * reverse. GetLicenseInfo reads those rows back, gives LicenseKey precedence over FreeKey, and
 * derives the mode and details from the payload.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Models;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NTFSPermissionsAuditor.Utils
{
    public class LicenseHelper
    {
        /// <summary>
        /// Shared by all methods. GetLicenseInfo reads without tracking, while the Register methods
        /// load tracked rows so that Remove calls and Value edits reach SaveChanges.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly ILogger<LicenseHelper> _log;

        /// <summary>
        /// The value written under FreeKey. GetLicenseInfo only checks that such a row exists, not
        /// what it holds.
        /// </summary>
        const string FreeVersionData = "ADFastReporterFree";

        /// <summary>
        /// Ok starts false, so any path that does not explicitly succeed reports failure. Message
        /// is set only when the database work fails or the update subscription has ended.
        /// </summary>
        public class RegisterResult
        {
            public RegisterResult() { Ok = false; }
            public bool Ok { get; set; }
            public string? Message { get; set; }
        }

        public LicenseHelper(ILogger<LicenseHelper> logger, SQLiteDbContext dBContext)
        {
            _db = dBContext;          
            _log = logger;
        }

        /// <summary>
        /// Never throws: any failure is logged and the LicenseInfo built so far is returned. Since
        /// parsing comes before any field is set, a payload that fails to parse leaves the defaults
        /// untouched.
        /// </summary>
        public LicenseInfo GetLicenseInfo()
        {
            _log.LogDebug("GetLicenseInfo");
            LicenseInfo licInfo = new LicenseInfo();

            try
            {
                // LicenseKey is looked up first, so a stored license wins even if a FreeKey row is
                // still present.
                var setting = _db.UserSettings.AsNoTracking().FirstOrDefault(x => x.Id == UserSetting.Option.LicenseKey);
                // With no stored license, a FreeKey row means free mode; otherwise the default
                // LicenseInfo is returned as is.
                if (setting == null)
                {
                    var freeSetting = _db.UserSettings.AsNoTracking().FirstOrDefault(x => x.Id == UserSetting.Option.FreeKey);
                    if (freeSetting != null)
                    {
                        licInfo.Mode = LicenseInfo.LicenseMode.Free;
                        licInfo.HaveLicenseData = true;
                    }
                    return licInfo;
                }

                var value = setting.Value;
                if (VerifySignature(value))
                {
                    string licenseData = value.Split('|')[0];
                    // Decodes the payload to text and splits it into pairs, so
                    // "TRIAL=1;EXP=yyyyMMdd;EMAIL=..." gives three keys. Anything after a second
                    // '=' in a pair is dropped, and a pair without '=' or a repeated key throws
                    // and lands in the catch.
                    Dictionary<string, string> valuesDict = Encoding.UTF8.GetString(Convert.FromBase64String(licenseData))
                    .Split(';')
                    .Select(value => value.Split('='))
                    .ToDictionary(pair => pair[0], pair => pair[1]);

                    //TRIAL               
                    if (valuesDict.ContainsKey("TRIAL"))
                        licInfo.Mode = LicenseInfo.LicenseMode.Trial;
                    else
                        licInfo.Mode = LicenseInfo.LicenseMode.Pro;

                    //EXPIRATION DATE
                    if (valuesDict.ContainsKey("EXP"))
                    {
                        // EXP must be exactly yyyyMMdd or ParseExact throws. It is stored for
                        // every mode, but only a trial is downgraded to Expired, and only when
                        // today is strictly after that day, so the EXP day itself still counts. A
                        // Pro key stays Pro past its EXP.
                        DateTime licEndDate = DateTime.ParseExact(valuesDict["EXP"], "yyyyMMdd",CultureInfo.InvariantCulture);
                       
                        licInfo.LicenseEndDate = licEndDate;
                        if (licInfo.Mode == LicenseInfo.LicenseMode.Trial)
                        {
                            if (DateTime.Today.Date > licEndDate.Date)
                            {
                                licInfo.Mode = LicenseInfo.LicenseMode.Expired;
                            }
                        }
                    }
                    else if (valuesDict.ContainsKey("LEGACY"))
                    {
                        // Legacy keys need no EXP to be accepted.
                        licInfo.IsLegacy = true;
                    }
                    else
                    {
                        // A correctly signed payload with neither EXP nor LEGACY counts as
                        // unusable, and the optional fields below are not read.
                        licInfo.HaveLicenseData = false;
                        _log.LogDebug("Invalid license");
                        return licInfo;
                    }

                    if (valuesDict.ContainsKey("EMAIL"))
                    {
                        licInfo.Email = valuesDict["EMAIL"];
                    }

                    if (valuesDict.ContainsKey("COMPANY"))
                    {
                        licInfo.Company = valuesDict["COMPANY"];
                    }

                    if (valuesDict.ContainsKey("ORDER_NUM"))
                    {
                        licInfo.OrderNumber = valuesDict["ORDER_NUM"];
                    }

                    if (valuesDict.ContainsKey("LICENSE"))
                    {
                        licInfo.License = valuesDict["LICENSE"];
                    }

                    if (valuesDict.ContainsKey("IS_BUNDLE"))
                    {
                        licInfo.IsBundle = true;
                    }
                    // Reached only when EXP or LEGACY was present.
                    licInfo.HaveLicenseData = true;

                }
                else
                {
                    // A failed signature check leaves the defaults in place.
                    _log.LogDebug("Invalid license");                  
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to read license data.");
            }

            return licInfo;
        }

        /// <summary>
        /// Switches to free mode by making sure a FreeKey row exists and deleting any stored
        /// license. Both changes are committed together by a single SaveChanges.
        /// </summary>
        public RegisterResult RegisterFree()
        {
            _log.LogDebug("RegisterFree");
            RegisterResult ret = new RegisterResult();

            try
            {
                string newValue = FreeVersionData;

                var settingFree = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.FreeKey);
                if (settingFree == null)
                {
                    _db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.FreeKey, Value = newValue });
                }

                var settingLicenseFromDb = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseKey);
                if (settingLicenseFromDb != null)
                {
                    _db.UserSettings.Remove(settingLicenseFromDb);
                }

                _db.SaveChanges();
                ret.Ok = true;
            }
            catch (Exception ex)
            {
                // The exception message and the inner message are joined directly, with no
                // separator.
                ret.Message = ex.Message + (ex.InnerException != null ? ex.InnerException.Message : "");
                _log.LogError(ex, "Failed to register free!");              
            }
            return ret;
        }

        /// <summary>
        /// Ok is true only when the signature checks out and the key was stored. A key without '|',
        /// or with bad Base64, throws inside VerifySignature; the outer catch logs it and leaves Ok
        /// false with no Message.
        /// </summary>
        public RegisterResult RegisterLicense(string licenseKey)
        {
            _log.LogDebug("RegisterLicense");
            RegisterResult ret = new RegisterResult();

            try
            {
                if (VerifySignature(licenseKey))
                {                 
                    string newValue = licenseKey;

                    try
                    {
                        string licenseData = licenseKey.Split('|')[0];
                        Dictionary<string, string> valuesDict = Encoding.UTF8.GetString(Convert.FromBase64String(licenseData))
                        .Split(';')
                        .Select(value => value.Split('='))
                        .ToDictionary(pair => pair[0], pair => pair[1]);

                        // Only Pro keys are checked against the build date; trial and legacy keys
                        // are stored whatever their EXP.
                        if (!valuesDict.ContainsKey("TRIAL") && !valuesDict.ContainsKey("LEGACY"))
                        {
                            //check expiration date
                            if (valuesDict.ContainsKey("EXP"))
                            {
                                DateTime licEndDate = DateTime.ParseExact(valuesDict["EXP"], "yyyyMMdd",CultureInfo.InvariantCulture);
                                // If the build date is later than EXP, registration stops here
                                // with Ok false and nothing is written. A key whose EXP is on or
                                // after the build date passes on to the save.
                                if (VersionUtils.GetApplicationBuildDate() > licEndDate)
                                {
                                    ret.Ok = false;
                                    ret.Message = "Your license is valid but your update subscription expired on " + licEndDate.ToShortDateString() + "." + Environment.NewLine +
                                      "This version was released on " + VersionUtils.GetApplicationBuildDate().ToShortDateString() + ", after your subscription ended." + Environment.NewLine +
                                      "We recommend renewing your subscription or downgrading to a version released before your subscription expired.";
                                    return ret;
                                }
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        // A payload that cannot be parsed here is only logged. The key, whose
                        // signature has already been verified, is still saved below.
                        _log.LogError(ex,"Failed to check license expiration!");
                    }
                        

                    //save to db
                    try
                    {
                        // Upserts the key: it is inserted when missing; otherwise the tracked
                        // row's Value is overwritten.
                        var settingLicenseFromDb = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseKey);
                        if (settingLicenseFromDb == null)
                        {
                            _db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.LicenseKey, Value = newValue });
                        }
                        else
                        {                   
                            settingLicenseFromDb.Value = newValue;
                        }

                        //known bug in previous version. 
                        //if previous version was free than the key remains in db
                        //we delete it only if is not free
                        var settingFree = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.FreeKey);
                        if (settingFree != null)
                        {
                            _db.UserSettings.Remove(settingFree);
                        }

                        // The key write and the FreeKey removal are committed in this one
                        // SaveChanges.
                        _db.SaveChanges();

                        ret.Ok = true;
                    }
                    catch (Exception ex)
                    {
                        ret.Message = ex.Message + (ex.InnerException != null ? ex.InnerException.Message : "");
                        _log.LogError(ex,"Failed to save license!");
                    }                   
                }
                else
                {
                    _log.LogDebug("Invalid key!");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex,"Failed to register license!");
            }
            return ret;
        }

        /// <summary>
        /// Throws when the key has no '|' or either part is not valid Base64, and relies on the
        /// callers' catch blocks for that; parts after a second '|' are ignored. The signature
        /// covers the decoded payload bytes, not the Base64 text. It is checked as RSA-PSS over a
        /// SHA-1 hash, using a public key in PKCS#1 RSAPublicKey form, and a mismatch returns
        /// false.
        /// </summary>
        private bool VerifySignature(string licenseKey)
        {
            _log.LogDebug("VerifySignature");
            var licenseKeyParts = licenseKey.Split('|');

            var licenseDataBase64Payload = licenseKeyParts[0];
            var licenseDataSignature = licenseKeyParts[1];

            // RSA public key (Base64 encoded)
            var publicKeyBytes = Convert.FromBase64String("MIIBCgKCAQEAzBsxVp64BDOH5HzB7UHxxZwh1+2bwXghuFJ4O04XIoKTYJSjlxeTrteEVbWr2DzPMd9hMAj0ZfZaPC6U6uwuY8bMLXFacTfoXHA9DAHyKVh37tpWMY+rhmL+6p5hDJBdbboo7nxR12XBD/3QmgdEWJmmQ533hB4ETaoFJ6c9sq+F6nL5AKmUMwm4Rj65/dSAFzA6aYFQrEI5+prQgGviPLQAJ7OKcQmzD2M1856v2UxTpbjQ7f13akdUyoyYyEzv6HNoS+MHlN2xvafRU4gCKN5BeGUk2GdYjLKXmPXEM5w53RfHki8rSPflCuqqkecVSyIwkKUs6w8VsdzJVgcGxQIDAQAB");
        
            // Create the RSA verifier          
            using (var rsa = RSA.Create())
            {
                // Import the public key for verification
                rsa.ImportRSAPublicKey(publicKeyBytes, out int bytesRead);

                // Convert the signature from Base64
                var sigBytes = Convert.FromBase64String(licenseDataSignature);

                // Convert Base64-encoded license data to bytes
                var licenseDataBytes = Convert.FromBase64String(licenseDataBase64Payload);

                // Verify the signature
                return rsa.VerifyData(licenseDataBytes, sigBytes, HashAlgorithmName.SHA1, RSASignaturePadding.Pss);
            }
        }

        private bool IsExpired()
        {
            return true;
        }
    }
}
