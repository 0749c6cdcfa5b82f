// A stand-in for ZXing's Unity class BarcodeReader, which is not served: ZXing.Net does the decoding.
namespace ZXing
{
	public class BarcodeReader : BarcodeReaderGeneric, IBarcodeReader
	{
	}
}
