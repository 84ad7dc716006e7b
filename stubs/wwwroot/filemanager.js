// Part of the file manager stand-in: hands a downloaded stream to the browser as a file.
export async function download(fileName, streamReference) {
    const blob = new Blob([await streamReference.arrayBuffer()]);
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName ?? "";
    link.click();
    URL.revokeObjectURL(url);
}
