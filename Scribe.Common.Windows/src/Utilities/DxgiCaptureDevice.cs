using Scribe.Common.Models;
using Scribe.Common.Services;
using SharpGen.Runtime;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

using Rectangle = Scribe.Common.Models.Rectangle;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Duplicates a display through DXGI, copies the captured rectangle of a frame onto [canvas], draws it upright, scaled or
/// tone mapped when needed, and reads it back through a staging texture.
/// </summary>
internal sealed class DxgiCaptureDevice : IDisposable
{
	private const string ScalerShader =
		"\nTexture2D source : register(t0);\nSamplerState linearSampler : register(s0);\n" +
		"cbuffer Constants : register(b0) { float sdrWhiteScale; float quarterTurns; float2 padding; };\n" +
		"struct VertexOutput { float4 position : SV_Position; float2 uv : TEXCOORD0; };\n\n" +
		"// A rotated monitor's canvas is stored unrotated, so each quarter turn maps the upright position back into it.\n" +
		"VertexOutput VS(uint id : SV_VertexID)\n{\n" +
		"    VertexOutput output;\n" +
		"    float2 uv = float2((id << 1) & 2, id & 2);\n" +
		"    output.position = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);\n" +
		"    output.uv = quarterTurns == 1 ? float2(uv.y, 1 - uv.x) : quarterTurns == 2 ? 1 - uv : " +
		"quarterTurns == 3 ? float2(1 - uv.y, uv.x) : uv;\n    return output;\n}\n" +
		"float4 PS(VertexOutput input) : SV_Target { return float4(source.Sample(linearSampler, input.uv).rgb, 1); }\n\n" +
		"// An HDR desktop is linear light where 1.0 is 80 nits. Scaling by the SDR white level brings ordinary content back to\n" +
		"// 0..1, and encoding it as sRGB gives the colors it was drawn with. Anything brighter than SDR white is clipped.\n" +
		"float3 ToSrgb(float3 c) { return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(c, 1.0 / 2.4) - 0.055; }\n" +
		"float4 PSHdr(VertexOutput input) : SV_Target " +
		"{ return float4(ToSrgb(saturate(source.Sample(linearSampler, input.uv).rgb * sdrWhiteScale)), 1); }";

	private ID3D11Texture2D canvas;
	private ID3D11RenderTargetView canvasTarget;
	private ID3D11ShaderResourceView canvasView;
	private readonly ID3D11Buffer constants;
	private readonly ID3D11DeviceContext context;
	private readonly ID3D11Device device;
	private readonly ID3D11PixelShader hdrPixelShader;
	private readonly ID3D11PixelShader pixelShader;
	private ID3D11Texture2D result;
	private ID3D11RenderTargetView resultTarget;
	private readonly ID3D11SamplerState sampler;
	private ID3D11Texture2D staging;
	private readonly ID3D11VertexShader vertexShader;

	/// <summary>
	/// Creates the device on the adapter that owns the outputs to capture, with the shader's three
	/// entry points, its 16-byte constant buffer and a linear sampler.
	/// </summary>
	public DxgiCaptureDevice(IDXGIAdapter adapter)
	{
		// A device on a given adapter takes the unknown driver type; BGRA support lets GDI-compatible
		// formats be bound.
		D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out device, out context).CheckError();

		try
		{
			vertexShader = device.CreateVertexShader(Compile("VS", "vs_5_0").Span);
			pixelShader = device.CreatePixelShader(Compile("PS", "ps_5_0").Span);
			hdrPixelShader = device.CreatePixelShader(Compile("PSHdr", "ps_5_0").Span);
			constants = device.CreateBuffer(16, BindFlags.ConstantBuffer);
			sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// A removed device fails every later call, so it shows when the device must be recreated.
	/// </summary>
	public bool IsLost => device.DeviceRemovedReason.Failure;

	/// <summary>
	/// Captures a monitor rectangle. An unrotated, 1:1, SDR rectangle is copied out of the canvas directly; anything else
	/// is drawn from the canvas into the result first. Null means no frame arrived in time.
	/// </summary>
	public Bitmap Capture(
		IDXGIOutput output,
		Rectangle monitor,
		Rectangle bounds,
		Dimension size,
		bool isHdr,
		float sdrWhiteScale)
	{
		bool isScaled = size.Width != bounds.Width || size.Height != bounds.Height;
		ModeRotation rotation = output.Description.Rotation;
		int quarterTurns = DxgiUtilities.GetQuarterTurns(rotation);

		using (IDXGIOutputDuplication duplication = isHdr ? DuplicateInFloat(output) : Duplicate(output))
		{
			if (!CopyToCanvas(duplication, monitor, bounds, rotation, isScaled))
				return null;
		}

		// Drawing is needed to scale, to turn a rotated canvas upright or to tone map HDR, and its
		// output is always B8G8R8A8, so staging takes that format rather than the canvas's.
		if (isScaled || quarterTurns != 0 || isHdr)
		{
			DrawCanvas(size, isScaled, quarterTurns, isHdr, sdrWhiteScale);
			EnsureStaging(Format.B8G8R8A8_UNorm, size);
			context.CopyResource(staging, result);
		}
		else
		{
			// The canvas here is upright, unscaled and SDR, so staging takes the canvas format and
			// its size equals the requested size.
			EnsureStaging(canvas.Description.Format, size);
			context.CopyResource(staging, canvas);
		}

		return ReadStaging(size);
	}

	public void Dispose()
	{
		// The views are released before their textures, and the device is disposed last, after
		// everything created from it.
		ReleaseTextures();
		sampler?.Dispose();
		constants?.Dispose();
		hdrPixelShader?.Dispose();
		pixelShader?.Dispose();
		vertexShader?.Dispose();
		context?.Dispose();
		device?.Dispose();
	}

	/// <summary>
	/// Acquires frames for up to a second until one holds a presented image, and copies the rectangle's part of it onto
	/// the canvas at its rotated position. False means no such frame arrived within that second.
	/// </summary>
	private bool CopyToCanvas(
		IDXGIOutputDuplication duplication,
		Rectangle monitor,
		Rectangle bounds,
		ModeRotation rotation,
		bool isScaled)
	{
		(Rectangle crop, Models.Point offset) = DxgiUtilities.GetCrop(bounds, monitor);
		// The source box is in the frame's unrotated coordinates. The destination is in canvas
		// coordinates, which are the rectangle's own, turned the same way.
		Rectangle src = DxgiUtilities.RotateCrop(crop, monitor.Dimension, rotation);
		Rectangle dest = DxgiUtilities.RotateCrop(
			new Rectangle(offset.X, offset.Y, crop.Width, crop.Height), bounds.Dimension, rotation);
		// A quarter turned rectangle fills a canvas with the two sides exchanged, so the canvas is sized to what the turn
		// produces.
		Dimension canvasSize = DxgiUtilities.GetQuarterTurns(rotation) % 2 == 1
			? new Dimension(bounds.Height, bounds.Width)
			: bounds.Dimension;
		var stopwatch = System.Diagnostics.Stopwatch.StartNew();

		// Each acquire waits at most 100 ms, so about ten attempts fit in the one second budget
		// before the capture gives up with false.
		while (stopwatch.ElapsedMilliseconds < 1000)
		{
			Result acquisition = duplication.AcquireNextFrame(100, out OutduplFrameInfo frameInfo, out IDXGIResource frame);

			if (acquisition.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
				continue;

			// Any failure other than a timeout throws here, before a frame is held, so
			// ReleaseFrame is called only after a successful acquire.
			acquisition.CheckError();

			try
			{
				// A zero present time marks a frame that carries no new image, such as a
				// pointer-only update, so the loop waits for another within the same second.
				if (frameInfo.LastPresentTime == 0)
					continue;

				using ID3D11Texture2D source = frame.QueryInterface<ID3D11Texture2D>();

				EnsureCanvas(source.Description.Format, canvasSize, isScaled);

				// A rectangle can reach past the monitor. Blank the canvas so its uncovered remainder is black rather than left
				// over from an earlier capture.
				if (crop.Width != bounds.Width || crop.Height != bounds.Height)
					context.ClearRenderTargetView(canvasTarget, new Color4(0, 0, 0, 1f));

				context.CopySubresourceRegion(canvas, 0, (uint)dest.X, (uint)dest.Y, 0,
					source, 0, new Box(src.X, src.Y, 0, src.Right, src.Bottom, 1));
			}
			finally
			{
				// The frame must be released before the next AcquireNextFrame, and on every path,
				// including the skipped frames above.
				frame.Dispose();
				duplication.ReleaseFrame();
			}

			return true;
		}

		return false;
	}

	private void DrawCanvas(Dimension size, bool isScaled, int quarterTurns, bool isHdr, float sdrWhiteScale)
	{
		EnsureResult(size);

		// Linear sampling from the mip chain keeps downscaling from skipping pixels. The mips must
		// be regenerated after each new copy onto the canvas.
		if (isScaled)
			context.GenerateMips(canvasView);

		// The layout matches the shader's cbuffer: a white scale, the quarter turns as a float,
		// and two padding floats filling 16 bytes.
		context.UpdateSubresource(new float[] { sdrWhiteScale, quarterTurns, 0, 0 }, constants);
		context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
		context.VSSetShader(vertexShader);
		context.VSSetConstantBuffer(0, constants);
		context.PSSetShader(isHdr ? hdrPixelShader : pixelShader);
		context.PSSetConstantBuffer(0, constants);
		context.PSSetShaderResource(0, canvasView);
		context.PSSetSampler(0, sampler);
		context.RSSetViewport(new Viewport(0, 0, size.Width, size.Height));
		context.OMSetRenderTargets(resultTarget);
		// Three vertices make one triangle that covers the whole viewport, and the vertex shader
		// derives them from SV_VertexID with no vertex buffer bound.
		context.Draw(3, 0);
		// Unbinding the canvas lets the next capture bind it as a copy or clear target without it
		// still being bound as a shader input.
		context.PSSetShaderResource(0, null!);
	}

	private static ReadOnlyMemory<byte> Compile(string entryPoint, string profile) =>
		Vortice.D3DCompiler.Compiler.Compile(ScalerShader, entryPoint, nameof(ScalerShader), profile);

	/// <summary>
	/// Duplicates an HDR output in its own 16-bit float format, so nothing brighter than SDR white
	/// is clipped before the shader tone maps it.
	/// </summary>
	private IDXGIOutputDuplication DuplicateInFloat(IDXGIOutput output)
	{
		using IDXGIOutput5 output5 = output.QueryInterface<IDXGIOutput5>();

		return output5.DuplicateOutput1(device, [Format.R16G16B16A16_Float]);
	}

	private IDXGIOutputDuplication Duplicate(IDXGIOutput output)
	{
		using IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>();

		return output1.DuplicateOutput(device);
	}

	/// <summary>
	/// Allocates the canvas, which holds a monitor rectangle gathered from its frames in the frames' format, with a mip
	/// chain when the rectangle will be scaled. A canvas of the same format and shape is kept.
	/// </summary>
	private void EnsureCanvas(Format format, Dimension size, bool isScaled)
	{
		// MipLevels above one stands for a canvas made for scaling, so switching between scaled
		// and unscaled capture reallocates it.
		if (canvas != null && canvas.Description.Format == format && canvas.Description.Width == size.Width &&
		    canvas.Description.Height == size.Height && canvas.Description.MipLevels > 1 == isScaled)
			return;

		ReleaseCanvas();

		LoggingService.Instance.Debug($"Allocating a {size.Width}x{size.Height} DXGI capture canvas.");

		try
		{
			// Zero mip levels asks for a full chain, which GenerateMips fills. Render target
			// binding is required for both GenerateMips and the clear.
			var description = new Texture2DDescription(format, (uint)size.Width, (uint)size.Height, 1,
				(uint)(isScaled ? 0 : 1), BindFlags.RenderTarget | BindFlags.ShaderResource,
				ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
				isScaled ? ResourceOptionFlags.GenerateMips : ResourceOptionFlags.None);

			canvas = device.CreateTexture2D(ref description);
			canvasTarget = device.CreateRenderTargetView(canvas);
			canvasView = device.CreateShaderResourceView(canvas);
		}
		catch
		{
			// Releasing the partly built views here leaves the fields null, so the next call
			// allocates afresh rather than reusing half a canvas.
			ReleaseCanvas();
			throw;
		}
	}

	private void EnsureResult(Dimension size)
	{
		if (result != null && result.Description.Width == size.Width && result.Description.Height == size.Height)
			return;

		ReleaseResult();

		try
		{
			var description = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)size.Width, (uint)size.Height,
				1, 1, BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None);

			result = device.CreateTexture2D(ref description);
			resultTarget = device.CreateRenderTargetView(result);
		}
		catch
		{
			ReleaseResult();
			throw;
		}
	}

	private void EnsureStaging(Format format, Dimension size)
	{
		if (staging != null && staging.Description.Format == format && staging.Description.Width == size.Width &&
		    staging.Description.Height == size.Height)
			return;

		ReleaseStaging();

		var description = new Texture2DDescription(format, (uint)size.Width, (uint)size.Height, 1, 1,
			BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None);

		staging = device.CreateTexture2D(ref description);
	}

	private unsafe Bitmap ReadStaging(Dimension size)
	{
		MappedSubresource mapping = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);

		try
		{
			var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);

			try
			{
				BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, size.Width, size.Height),
					ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);

				try
				{
					// Rows are copied one at a time because the mapped row pitch may be wider than
					// the bitmap stride. Width times 4 bytes covers one row of 32-bit pixels.
					for (int row = 0; row < size.Height; row++)
					{
						Buffer.MemoryCopy(
							(byte*)(mapping.DataPointer + (row * (long)mapping.RowPitch)),
							(byte*)data.Scan0 + (row * (long)data.Stride),
							data.Stride, size.Width * 4);
					}
				}
				finally
				{
					bitmap.UnlockBits(data);
				}
			}
			catch
			{
				// The caller never sees the bitmap, so its disposal cannot happen through the return value.
				bitmap.Dispose();
				throw;
			}

			return bitmap;
		}
		finally
		{
			// Unmap runs even when the bitmap fails, so the staging texture stays usable for later
			// captures.
			context.Unmap(staging, 0);
		}
	}

	private void ReleaseCanvas()
	{
		canvasView?.Dispose();
		canvasTarget?.Dispose();
		canvas?.Dispose();
		canvasView = null;
		canvasTarget = null;
		canvas = null;
	}

	private void ReleaseResult()
	{
		resultTarget?.Dispose();
		result?.Dispose();
		resultTarget = null;
		result = null;
	}

	private void ReleaseStaging()
	{
		staging?.Dispose();
		staging = null;
	}

	private void ReleaseTextures()
	{
		ReleaseStaging();
		ReleaseResult();
		ReleaseCanvas();
	}
}
