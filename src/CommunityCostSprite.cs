/*
 * Builds one sprite that shows a card's cost. Create reads costs through CommunityCostReader and
 * turns each cost into a row of icon textures, in a fixed order. Compose packs the rows into a
 * grid of 64×28 cells, four rows per column, filling from the top-right. DrawRow copies each row's
 * scaled pixels into its cell. ReadTile and ReadPixels get pixel data, including from textures
 * that are not readable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DiskCardGame.Patches {
	internal static class CommunityCostSprite {
		private const int CellWidth = 64;
		private const int CellHeight = 28;
		private const int RowsPerColumn = 4;
		private const int IconGap = 1;

		/// <summary>
		/// bones is set from the read costs even when includeBones is false, leaving bones to the
		/// caller; returns null when no row has a texture.
		/// </summary>
		internal static Sprite Create(CommunityCostReader reader, CardInfo info, PlayableCard playableCard, bool includeBones, out int bones) {
			var costs = reader.Read(info, playableCard);
			bones = costs.Bones;
			var rows = new List<(Texture2D[] Icons, bool Counted)>();
			var gems = new[] { (GemType.Orange, "o"), (GemType.Green, "g"), (GemType.Blue, "b") };
			// Up to three gems are drawn as separate icons grouped orange, green, blue, so [Blue,
			// Orange] gives orange then blue; with more than three, each colour present gets one
			// counted row.
			if (costs.Gems.Count <= 3)
				AddRow(rows, gems.SelectMany(gem => costs.Gems.Where(color => color == gem.Item1).Select(_ => reader.GetTexture("mox_cost_" + gem.Item2))), false);
			else foreach ((GemType color, string icon) in gems) {
				int count = costs.Gems.Count(gem => gem == color);
				if (count > 0)
					AddRow(rows, CountedIcon(reader, "mox_cost_" + icon, count), true);
			}
			// Rows are added as gems, energy, bones, blood, then custom; the first row lands at
			// the top of the rightmost column.
			AddVanillaCost(rows, reader, "energy_cost_", costs.Energy, 6);
			if (includeBones)
				AddVanillaCost(rows, reader, "bone_cost_", costs.Bones, 15);
			AddVanillaCost(rows, reader, "blood_cost_", costs.Blood, 13);
			foreach (var entry in costs.Custom)
				AddRow(rows, new[] { reader.GetCustomTexture(entry, info, playableCard) }, false);
			return rows.Count == 0 ? null : Compose(rows);
		}

		/// <summary>
		/// Counts up to maxSprite use one numbered texture (blood 3 gives "blood_cost_3"); larger
		/// counts use the "1" icon, then x and digits, so blood 20 gives blood_cost_1, x, 2, 0.
		/// </summary>
		private static void AddVanillaCost(List<(Texture2D[] Icons, bool Counted)> rows, CommunityCostReader reader, string prefix, int count, int maxSprite) {
			if (count <= 0)
				return;
			bool counted = count > maxSprite;
			AddRow(rows, counted ? CountedIcon(reader, prefix + "1", count) : new[] { reader.GetTexture(prefix + count.ToString()) }, counted);
		}

		/// <summary>
		/// A count of 1 or less yields only the icon; invariant culture keeps the digits to 0–9.
		/// </summary>
		private static IEnumerable<Texture2D> CountedIcon(CommunityCostReader reader, string icon, int count) {
			yield return reader.GetTexture(icon);
			if (count <= 1)
				yield break;
			yield return reader.GetTexture("Display_x_small");
			foreach (char digit in count.ToString(CultureInfo.InvariantCulture))
				yield return reader.GetTexture("Display_" + digit + "_small");
		}

		private static void AddRow(List<(Texture2D[] Icons, bool Counted)> rows, IEnumerable<Texture2D> icons, bool counted = false) {
			// Missing textures are dropped, and a row with none is skipped so no cell is left
			// empty.
			var row = icons.Where(texture => texture != null).ToArray();
			if (row.Length > 0)
				rows.Add((row, counted));
		}

		private static Sprite Compose(List<(Texture2D[] Icons, bool Counted)> rows) {
			// Ceiling division: 5 rows give 2 columns and a 128×112 texture.
			int columns = (rows.Count + RowsPerColumn - 1) / RowsPerColumn;
			int width = CellWidth * columns;
			int height = CellHeight * Math.Min(rows.Count, RowsPerColumn);
			var pixels = new Color32[width * height];
			for (int index = 0; index < rows.Count; index++) {
				// Unity pixel rows start at the bottom, so index 0 is the top cell of the
				// rightmost column and index 4 starts the next column to the left.
				int cellX = width - CellWidth * (index / RowsPerColumn + 1);
				int cellY = height - CellHeight * (index % RowsPerColumn + 1);
				var row = rows[index];
				DrawRow(row.Icons, row.Counted, pixels, width, cellX, cellY);
			}
			var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
			try {
				texture.SetPixels32(pixels);
				texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
				// The pivot is the centre of the top-right cell, e.g. (0.75, 0.875) for 5 rows;
				// pixels per unit grow with columns, so the sprite stays 0.64 units wide and cells
				// shrink as columns are added.
				Vector2 pivot = new Vector2(1f - CellWidth / (2f * width), 1f - CellHeight / (2f * height));
				return Sprite.Create(texture, new Rect(0f, 0f, width, height), pivot, 100f * columns, 0, SpriteMeshType.FullRect);
			} catch {
				UnityEngine.Object.Destroy(texture);
				throw;
			}
		}

		private static void DrawRow(Texture2D[] icons, bool counted, Color32[] pixels, int stride, int cellX, int cellY) {
			// The first icon may be 28 px tall; later counted icons (x and digits) are limited to
			// 12.
			var tiles = icons.Select((icon, index) => ReadTile(icon, counted, index == 0 ? CellHeight : 12)).ToArray();
			int sourceWidth = tiles.Sum(tile => tile.Width) + tiles.Length - 1;
			int sourceHeight = tiles.Max(tile => tile.Height);
			// Rows only shrink to fit 64×28: 52 px wide and 28 tall gives scale 1, and 128 wide
			// gives 0.5.
			float scale = Mathf.Min(1f, Mathf.Min(CellWidth / (float)sourceWidth, CellHeight / (float)sourceHeight));
			int drawnWidth = Mathf.RoundToInt(sourceWidth * scale);
			int left = cellX + (CellWidth - drawnWidth) / 2;
			int origin = 0;
			foreach ((Color32[] source, int width, int height) in tiles) {
				// Tile edges come from rounded scaled positions of the running origin, so tiles
				// abut exactly; tiles that round to zero size are skipped.
				int x = left + Mathf.RoundToInt(origin * scale);
				int right = left + Mathf.RoundToInt((origin + width) * scale);
				int drawnTileWidth = right - x;
				int drawnHeight = Mathf.RoundToInt(height * scale);
				origin += width + IconGap;
				if (drawnTileWidth <= 0 || drawnHeight <= 0)
					continue;
				int y = cellY + (CellHeight - drawnHeight) / 2;
				for (int row = 0; row < drawnHeight; row++)
					for (int column = 0; column < drawnTileWidth; column++)
						pixels[(y + row) * stride + x + column] = source[row * height / drawnHeight * width + column * width / drawnTileWidth];
			}
		}

		private static (Color32[] Pixels, int Width, int Height) ReadTile(Texture2D icon, bool counted, int heightLimit) {
			var pixels = ReadPixels(icon);
			if (!counted)
				return (pixels, icon.width, icon.height);
			int minX = icon.width;
			int minY = icon.height;
			int maxX = -1;
			int maxY = -1;
			for (int y = 0; y < icon.height; y++)
				for (int x = 0; x < icon.width; x++)
					if (pixels[y * icon.width + x].a != 0) {
						minX = Math.Min(minX, x);
						minY = Math.Min(minY, y);
						maxX = Math.Max(maxX, x);
						maxY = Math.Max(maxY, y);
					}
			if (maxX < minX)
				return (new Color32[1], 1, 1);
			int sourceWidth = maxX - minX + 1;
			int sourceHeight = maxY - minY + 1;
			int height = Math.Min(sourceHeight, heightLimit);
			// The aspect ratio is kept: 20×24 bounds with a limit of 12 give a 10×12 tile.
			int width = Math.Max(1, Mathf.RoundToInt(sourceWidth * height / (float)sourceHeight));
			var scaled = new Color32[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					scaled[y * width + x] = pixels[(minY + y * sourceHeight / height) * icon.width + minX + x * sourceWidth / width];
			return (scaled, width, height);
		}

		private static Color32[] ReadPixels(Texture2D icon) {
			if (icon.isReadable)
				return icon.GetPixels32();
			// A non-readable texture is blitted into a temporary render texture and read back
			// through a CPU-side copy.
			var previous = RenderTexture.active;
			var temporary = RenderTexture.GetTemporary(icon.width, icon.height, 0, RenderTextureFormat.ARGB32);
			Texture2D copy = null;
			try {
				Graphics.Blit(icon, temporary);
				RenderTexture.active = temporary;
				copy = new Texture2D(icon.width, icon.height, TextureFormat.RGBA32, false);
				copy.ReadPixels(new Rect(0, 0, icon.width, icon.height), 0, 0, false);
				return copy.GetPixels32();
			} finally {
				// Runs even on failure: restores the previously active render texture and releases
				// the temporary texture and the copy.
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(temporary);
				UnityEngine.Object.Destroy(copy);
			}
		}
	}
}
