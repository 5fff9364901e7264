using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Devices.Enumeration;

namespace SynoZa
{
    class Pairing
    {
        private void CustomOnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            System.Console.WriteLine("Accept pairing");
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    // Windows itself will pop the confirmation dialog as part of "consent" pairing.  
                    args.Accept();
                    break;
                case DevicePairingKinds.ProvidePin:
                    // We provide the PIN here and Windows verifies if the PINs match.
                    var deferral = args.GetDeferral();
                    // Fixed PIN supplied for every ProvidePin request; Windows rejects pairing if
                    // the reader expects another.
                    string pin = "130277";
                    
                    if (!string.IsNullOrEmpty(pin))
                    {
                        args.Accept(pin);
                    }

                    deferral.Complete();
                    break;
                // DisplayPin, ConfirmPinMatch and ProvidePasswordCredential are requested but not
                // answered here, so pairing of those kinds is left unaccepted.
                default:
                    break;
            }
        }

        public async Task<bool> PairDevice(DeviceInformation dev)
        {
                // Device Information value of paired device
                DeviceInformationCustomPairing CustomPairing = dev.Pairing.Custom;
                // Device Pairing Kinds supported by Windows.
                DevicePairingKinds PairKinds = DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmPinMatch | DevicePairingKinds.ProvidePasswordCredential;

                // A handler to customize the pairing
                CustomPairing.PairingRequested += CustomOnPairingRequested;

                try
                {
                    
                    // Protection level None lets Windows pick the pairing security; a status
                    // other than Paired or AlreadyPaired, or an exception, reports failure.
                    var pairing = await CustomPairing.PairAsync(PairKinds, DevicePairingProtectionLevel.None);
                    if (pairing.Status != DevicePairingResultStatus.Paired && pairing.Status != DevicePairingResultStatus.AlreadyPaired)
                    {
                        return false;
                    }
                    }
                    catch (System.Exception e)
                {
                    return false;
                }
                finally
                {
                    // The handler is detached on every path, exceptions included.
                    CustomPairing.PairingRequested -= CustomOnPairingRequested;
                }

                return true;

        }
    }
}
