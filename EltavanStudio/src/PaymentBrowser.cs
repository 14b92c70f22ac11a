/*
 * Loads the browser component assemblies and the hosted views from embedded resources and serves
 * them to the runtime through an AssemblyResolve handler. It then writes the native loader for the
 * current architecture under the installation root, if it is not already there, and checks it
 * against the embedded copy by SHA-256 before handing over. Display and PlayGalleryFilm both call
 * Prepare first; a non-null gateway marks a completed preparation, and any failure leaves it null
 * so the next call tries again. The gallery film falls back to a native player when the browser
 * path fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Eltavan.Studio {
/// <summary>Embeds the hosted checkout and plays the bundled gallery film.</summary>
internal static class PaymentBrowser{
	private static Type gateway;
	private static Assembly hostedViews; // bundled payment and gallery views
	/// <summary>
	/// Stays open with FileShare.Read after a successful check, so no other writer can change the
	/// verified loader while the process runs.
	/// </summary>
	private static FileStream verifiedLoader;
	private static byte[] Bytes(string name){
		using(Stream s=typeof(PaymentBrowser).Assembly.GetManifestResourceStream(name)){using(MemoryStream m=new MemoryStream()){
			if(s==null)throw new IOException(name);s.CopyTo(m);return m.ToArray();}}
	}
	private static Type HostedView(string name){
		// Loaded once and reused; passing true makes an unknown view name throw rather than return
		// null.
		if(hostedViews==null)hostedViews=Assembly.Load(Bytes("Eltavan.HostedPayment")); return hostedViews.GetType("Eltavan.Payment."+name,true);
	}
	internal static void Prepare() {
		if (gateway!=null)return;
		Dictionary<string,Assembly> bundled=new Dictionary<string,Assembly>(StringComparer.OrdinalIgnoreCase);
		foreach(string name in new[]{"Microsoft.Web.WebView2.Core","Microsoft.Web.WebView2.WinForms"}) bundled.Add(name,Assembly.Load(Bytes(name)));
		ResolveEventHandler resolve=delegate(object sender,ResolveEventArgs e) {
			// Matching is by simple name, ignoring case and version.
			Assembly result; return bundled.TryGetValue(new AssemblyName(e.Name).Name,out result)?result:null;
		};
		AppDomain.CurrentDomain.AssemblyResolve+=resolve;
		try {
			// A 4-byte pointer means x86; otherwise the environment variable picks arm64 or x64.
			string architecture=IntPtr.Size==4?"x86":string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"),"ARM64",StringComparison.OrdinalIgnoreCase)?"arm64":"x64";
			string loaderDirectory=Path.Combine(Installation.Root,"WebView2","1.0.4314.35",architecture);
			Directory.CreateDirectory(loaderDirectory);
			string loader=Path.Combine(loaderDirectory,"WebView2Loader.dll"); byte[] expected=Bytes("wv."+architecture);
			// The bytes go to a uniquely named temp file and are then moved, so the loader never
			// appears half written. If another process created it first, the move fails and its
			// file is used instead.
			if(!File.Exists(loader)){string staging=Path.Combine(loaderDirectory,Guid.NewGuid().ToString("N")+".tmp");
				try{File.WriteAllBytes(staging,expected);try{File.Move(staging,loader);}catch(IOException){if(!File.Exists(loader))throw;}}finally{if(File.Exists(staging))File.Delete(staging);}}
			// The file is opened before hashing, so a loader left by an earlier run is checked
			// too.
			verifiedLoader=new FileStream(loader,FileMode.Open,FileAccess.Read,FileShare.Read);
			using(SHA256 sha256=SHA256.Create()) {
				string actual=Convert.ToBase64String(sha256.ComputeHash(verifiedLoader)),wanted=Convert.ToBase64String(sha256.ComputeHash(expected));
				if(!string.Equals(actual,wanted,StringComparison.Ordinal))throw new InvalidDataException("O componente do navegador falhou na verificação de integridade.");
			}
			Type viewer=HostedView("HostedPayment"); viewer.GetMethod("Check").Invoke(null,new object[]{loaderDirectory}); gateway=viewer;
		} catch {if(verifiedLoader!=null){verifiedLoader.Dispose();verifiedLoader=null;} AppDomain.CurrentDomain.AssemblyResolve-=resolve;throw;}
	}
	internal static Task Display(Panel body,string url,Action returned){Prepare();
		return (Task)gateway.GetMethod("Open").Invoke(null,new object[]{body,url,Path.Combine(Installation.Root,"WebView2","profile"),returned});}
	/// <summary>Extracts the bundled film once per build, then plays it in the browser or, failing that, in the native gallery.</summary>
	internal static async Task PlayGalleryFilm(Panel body,Button playback) {
		Assembly assembly=typeof(PaymentBrowser).Assembly;
		// Each build has its own ModuleVersionId, so each build extracts the film into a separate
		// folder.
		string owner=Path.Combine(Installation.Root,"Galeria",assembly.ManifestModule.ModuleVersionId.ToString("N"));
		Directory.CreateDirectory(owner);
		string clip=Path.Combine(owner,"corredor.mp4");
		if(!File.Exists(clip)) {string staging=Path.Combine(owner,Guid.NewGuid().ToString("N")+".tmp");
			try{using(Stream source=assembly.GetManifestResourceStream("film.hospzu-corredor"))using(FileStream target=File.Create(staging))
					{if(source==null)throw new FileNotFoundException("Filme do corredor");source.CopyTo(target);}
				try{File.Move(staging,clip);}catch(IOException){if(!File.Exists(clip))throw;}}finally{if(File.Exists(staging))File.Delete(staging);}}
		try {
			PaymentBrowser.Prepare();
			await (Task)gateway.GetMethod("OpenFilm").Invoke(null,
				new object[]{body,owner,Path.Combine(Installation.Root,"WebView2","galeria")});
			return;
		} catch(Exception){if(body.IsDisposed)return;}
		await (Task)HostedView("NativeGallery").GetMethod("Play").Invoke(null,new object[]{body,clip,playback});
	}
}
}
