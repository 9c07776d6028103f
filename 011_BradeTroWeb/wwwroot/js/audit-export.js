/*
 * Browser-side file downloads that components start through JS interop:
 *   downloadFile(fileName, mimeType, content)  content is text or bytes (a byte[] arrives as a
 *                                              Uint8Array); used by the audit log CSV export, the
 *                                              container log and docker-compose downloads.
 *   downloadFileFromStream(fileName, data)     data is a base64 string (the data-management SQL
 *                                              export) or a DotNetStreamReference.
 * Each builds a Blob, clicks a temporary anchor and releases the object URL.
 */
(function () {
    function saveBlob(fileName, blob) {
        var url = URL.createObjectURL(blob);
        var a = document.createElement('a');
        a.href = url;
        a.download = fileName || 'download';
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
    }

    function base64ToBytes(base64) {
        var binary = atob(base64);
        var bytes = new Uint8Array(binary.length);
        for (var i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
        return bytes;
    }

    window.downloadFile = function (fileName, mimeType, content) {
        var type = mimeType || 'application/octet-stream';
        saveBlob(fileName, new Blob([content == null ? '' : content], { type: type }));
    };

    window.downloadFileFromStream = async function (fileName, data) {
        var bytes;
        if (typeof data === 'string') {
            bytes = base64ToBytes(data);
        } else if (data && typeof data.arrayBuffer === 'function') {
            bytes = await data.arrayBuffer();
        } else {
            bytes = data;
        }
        saveBlob(fileName, new Blob([bytes], { type: 'application/octet-stream' }));
    };
})();
