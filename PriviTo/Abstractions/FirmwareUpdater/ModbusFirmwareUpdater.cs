/*
 * Drives one firmware download. It parses the package's sector mask, runs the downloader's
 * start-up sequence, then sends each hex record in order while reporting progress, and finally
 * resets the target. All wire traffic goes through the supplied transaction delegate, one call per
 * command attempt.
 */
using PriviTo.Abstractions.Ehx;
using PriviTo.Abstractions.Services;
using System.Diagnostics;
using System.Text;

namespace PriviTo.Abstractions.FirmwareUpdater;

internal class ModbusFirmwareUpdater {

    private readonly IProgress<double> _progressReport;
    private readonly EhxData            _ehxData;
    private CancellationToken _cancellationToken;
    private readonly Func<byte[], Task<byte[]>> _transaction;

    public ModbusFirmwareUpdater(IProgress<double> progressReport, EhxData ehxData, CancellationToken cancellationToken, Func<byte[], Task<byte[]>> transaction) {
        _progressReport     = progressReport;
        _ehxData = ehxData;
        _cancellationToken = cancellationToken;
        _transaction = transaction;
    }

    public async Task Bootload() {
        RaLinkDownLoader raLinkDownloader = new( _transaction);

        // The mask text is read as hexadecimal, so "0003" gives 3. It must reach SetMask before
        // InitializeRaLink, because the erase step reads it and rejects zero.
        int mask = Convert.ToInt32( _ehxData.sectormask , 16);
        raLinkDownloader.SetMask( mask);

        _cancellationToken.ThrowIfCancellationRequested();
        await raLinkDownloader.InitializeRaLink();

        await Task.Delay( TimeSpan.FromSeconds(0.2),_cancellationToken);

        for(int index = 0; index < _ehxData.hex.DocumentNodes.Count; index++) {

            _cancellationToken.ThrowIfCancellationRequested();

            // The fraction is taken before the record is sent, so four records report 0, 0.25, 0.5
            // and 0.75.
            _progressReport?.Report( ( (double)index / _ehxData.hex.DocumentNodes.Count ));

            IntelHexRecord line = _ehxData.hex.DocumentNodes[index];
            // A failed record is sent once more. If that attempt also throws, the exception leaves
            // Bootload before the reset is sent.
            try {
                await raLinkDownloader.WriteIntelHexLine( Encoding.UTF8.GetBytes( line.Data));
            } catch {
                Debug.WriteLine( "retry WriteIntelHexLine just once and we hope to never get here");
                await raLinkDownloader.WriteIntelHexLine(Encoding.UTF8.GetBytes(line.Data));
            }
        }

        await raLinkDownloader.FinalizeBootload();
    }
}
