using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Dialogs;
using EnrollmentApp.Localization.Pages.Options;
using EnrollmentApp.Localization.Shared;
using EnrollmentApp.Pages.Dialogs;
using EnrollmentApp.State;
using EnrollmentApp.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EnrollmentApp.Core;
using EnrollmentApp.Certificates;
using CommunityToolkit.Maui.Storage;
using System.Threading;

namespace EnrollmentApp.Pages
{
    public class OptionsPageBase : ComponentBase
    {
        [MemberNotNullWhen(true, nameof(Certificates), nameof(CertificateViews))]
        protected bool CertificatesLoaded { get; set; } = false;
        protected AppPkcsTokenDevice? SelectedDevice { get; set; } = null;
        protected IList<CertificateInfo>? Certificates { get; set; } = null;
        protected IList<CertificateViewModel>? CertificateViews { get; set; } = null;

        [CascadingParameter] protected AppState State { get; set; } = null!;
        
        [Inject] protected LocalCertificateService CertificateService { get; set; } = null!;

        [Inject] protected IStringLocalizer<OptionsPageLocale> Localizer { get; set; } = null!;
        [Inject] protected IStringLocalizer<SharedLocale> SharedLocalizer { get; set; } = null!;
        [Inject] protected KeyUsageLocalizer<SharedLocale> KeyUsageLocalizer { get; set; } = null!;

        [Inject] protected FileLocationProvider FileLocationProvider { get; set; } = null!;
        [Inject] protected ISnackbar? SnackbarService { get; set; } = null!;
        [Inject] protected IDialogService? DialogService { get; set; } = null!;



        protected async Task OnDeviceChanged(AppPkcsTokenDevice? device)
        {
            SelectedDevice = device;
            if (device is not null)
            {
                Certificates =  await device.GetCertificatesAsync() ?? [];
                if (Certificates is not null)
                {
                    CertificateViews = [.. AsViewModels(Certificates)];
                    CertificatesLoaded = true;
                }
            }
            else
            {
                Certificates = null;
                CertificateViews = null;
                CertificatesLoaded = false;
            }
        }

        protected IEnumerable<CertificateViewModel> AsViewModels(IEnumerable<CertificateInfo> certificateInfos)
        {
            foreach (CertificateInfo certInfo in certificateInfos)
            {
                CertificateViewModel viewModel = new()
                {
                    Subject = certInfo.CommonName,
                    NotBefore = certInfo.Certificate.NotBefore.ToString("d"),
                    NotAfter = certInfo.Certificate.NotAfter.ToString("d"),
                    CertificateInfo = certInfo
                };

                if (X509Utils.ParseX509Name(certInfo.Certificate.IssuerDN).TryGetValue(X509ObjectIdentifiers.CommonName.Id, out var commonNames))
                {
                    viewModel.Issuer = commonNames.FirstOrDefault();
                }

                KeyUsage? keyUsages = X509Utils.GetKeyUsage(certInfo.Certificate);
                viewModel.KeyUsages = string.Join(", ", KeyUsageLocalizer.GetKeyUsageNames(keyUsages));

                var extendedKeyUsages = certInfo.Certificate.GetExtendedKeyUsage();
                if (extendedKeyUsages is not null)
                {
                    var stringBuilder = new StringBuilder();
                    bool isFirst = true;
                    foreach (DerObjectIdentifier keyUsage in extendedKeyUsages)
                    {
                        if (!isFirst)
                        {
                            stringBuilder.Append(", ");
                        }
                        string keyUsageName = KeyUsageLocalizer.GetExtendedKeyUsageName(keyUsage.Id) ?? keyUsage.Id;
                        stringBuilder.Append(keyUsageName);
                        isFirst = false;
                    }
                    viewModel.ExtendedKeyUsages = stringBuilder.ToString();
                }
                else
                {
                    viewModel.ExtendedKeyUsages = Localizer["Certificate_EKUs_None"];
                }

                yield return viewModel;
            }
        }

        protected void RemoveCertificateFromView(byte[] id)
        {
            if (!CertificatesLoaded)
            {
                return;
            }
            CertificateInfo? certInfo = Certificates.FirstOrDefault(x => x.Id == id);
            CertificateViewModel? viewModel = CertificateViews.FirstOrDefault(x => x.CertificateInfo.Id == id);

            if (certInfo != null && viewModel != null)
            {
                Certificates.Remove(certInfo);
                CertificateViews.Remove(viewModel);
            }
        }

        protected void SetError(string message)
        {
            SnackbarService.Add(message, Severity.Error);
        }

        protected void SetSuccess(string message)
        {
            SnackbarService.Add(message, Severity.Success);
        }

        protected async Task<(bool Canceled, string? Pin)> AskPin(string title)
        {
            var pinDialog = DialogService.Show<TokenLoginDialog>(title, GlobalDialogOptions.Modal);
            var result = await pinDialog.Result;
            if (result.Canceled)
            {
                return (true, null);
            }
            string? pin = await pinDialog.GetReturnValueAsync<string>();
            return (false, pin);
        }

        protected async Task<bool> ShowDeletionWarning()
        {
            DialogParameters dialogParameters = new DialogParameters();
            dialogParameters.Add("AlertText", Localizer["Certificate_Delete_WarningText"].ToString());
            IDialogReference dialog = DialogService.Show<UrgentWarningDialog>(Localizer["Certificate_Delete_WarningTitle"], dialogParameters, GlobalDialogOptions.Modal);
            var result = await dialog.Result;
            return !result.Canceled;
        }


        protected async Task ClickExport(CertificateInfo certificateInfo)
        {
            if (SelectedDevice is null)
            {
                return;
            }
            string cleanName = StringUtils.CleanFileName(certificateInfo.CommonName);

            var cert = await SelectedDevice.ExportCertificateAsync(certificateInfo.Id);
            if (cert is null)
            {
                SetError(Localizer["Certificate_Exception_Export_Device"]);
                return;
            }
            using MemoryStream ms = new(cert.GetEncoded());

            FileSaverResult result = await FileSaver.Default.SaveAsync($"{cleanName}.cer", ms, CancellationToken.None);
            if (result.Exception is not null)
            {
                SetError(Localizer["Certificate_Exception_Export_FileSystem"]);
                return;
            }

            SetSuccess(Localizer["Certificate_Export_Success"]);
        }

        protected async Task ClickDelete(CertificateInfo certificateInfo)
        {
            if (SelectedDevice is null)
            {
                return;
            }

            if (!await ShowDeletionWarning())
            {
                return;
            }

            (bool canceled, string? pin) = await AskPin(SharedLocalizer["Dialog_TokenLogin_Title"]);
            if (canceled)
            {
                return;
            }

            bool deleted = await SelectedDevice.DeleteCertificateAsync(certificateInfo!.Id, pin!);
            if (!deleted)
            {
                SetError(Localizer["Certificate_Exception_Delete"]);
                return;
            }

            RemoveCertificateFromView(certificateInfo.Id);

            SetSuccess(Localizer["Certificate_Delete_Success", certificateInfo.CommonName]);
        }

        protected async Task ClickInstall(CertificateInfo certificateInfo)
        {
            if (SelectedDevice is null)
            {
                return;
            }

            var cert = await SelectedDevice.ExportCertificateAsync(certificateInfo.Id);
            if (cert is null)
            {
                SetError(Localizer["Certificate_Exception_Export_Device"]);
                return;
            }

            byte[] rawData = cert.GetEncoded();
            using var storeCertificate = new X509Certificate2(rawData);

            bool success = await CertificateService.StoreCertificateAsync(storeCertificate);
            if (!success)
            {
                SetError(Localizer["Certificate_Exception_Install"]);
                return;
            }

            SetSuccess(Localizer["Certificate_Install_Success"]);
        }

        protected void ClickOpenLogFolder()
        {
            var logFolder = FileLocationProvider.LogFolder;
            if (logFolder is null)
            {
                return;
            }
            FileLocationProvider.OpenFileExplorer(logFolder);
        }

        protected bool IsDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        protected async Task Debug_MakeCSR()
        {
            if (SelectedDevice is null)
            {
                return;
            }

            (bool canceled, string? pin) = await AskPin(SharedLocalizer["Dialog_TokenLogin_Title"]);
            if (canceled)
            {
                return;
            }

            var tokenKeyPair = await SelectedDevice.GenerateTokenKeyPairAsync(pin!, KeyPairType.RSA);

            List<DerObjectIdentifier> dnValues = 
            [
                X509Name.CN, // Common Name
                X509Name.GivenName,
                X509Name.Surname, //SURNAME
                X509Name.C, // Country
            ];
            List<string> dnValuesAssignment =
            [
                "Max Mustermann",
                "Max",
                "Mustermann",
                "DE"
            ];

            var properties = new CsrProperties
            {
                SubjectDN = new X509Name(dnValues, dnValuesAssignment),
                KeyUsage = KeyUsageConverter.FromSeparatedString('|', "CERT_DIGITAL_SIGNATURE_KEY_USAGE,CERT_NON_REPUDIATION_KEY_USAGE")
            };
            await SelectedDevice.GenerateCsrPemAsync(pin!, properties, tokenKeyPair);
        }
    }
}
