/*
 * Maps campaign save state onto a flat data-segment image by giving each field, byte block, text
 * and pointer-reached text a fixed offset and size, plus a getter and, for most, a setter on
 * CampaignState. AddSaveScreens adds the save-screen fields to a CampaignState layout. Records,
 * BufferTable and TextTable repeat one registration per array element, reading element i from a
 * state array. The static tables give address and size pairs for text tables, and Layout is built
 * once from Build when the type initializes.
 */
using System;
using CovertAction.Persistence.Layout;
using CovertAction.Core.Campaign;
using CovertAction.Core.Shared;

namespace CovertAction.Persistence.Dgroup;

// The campaign save body, laid out at the original DS data-segment offsets (dseg:offset).
public static partial class GameDgroup {
    /// <summary>
    /// Each call pairs a decimal offset with a label holding the same address in hex, so 16292 is
    /// labelled 3fa4 and 21926 is 55a6; changing one means changing the other to match.
    /// </summary>
    static void AddSaveScreens(StateLayout<CampaignState> layout) {
        layout.Text(16292, 10, "DS:3fa4 save_file_name",
                s => s.Saves.SavePath,
                (s, v) => s.Saves.SavePath = v);
        layout.Flag(21926, "DS:55a6 loading_flag",
                s => s.Saves.Loading,
                (s, v) => s.Saves.Loading = v);
        // The Int16 fields at 21928, 21930 and 21932 are consecutive two-byte words, so none can
        // grow without overlapping the next.
        layout.Int16(21928, "DS:55a8 save_error_code",
                s => s.Saves.SaveError,
                (s, v) => s.Saves.SaveError = v);
        layout.Int16(38798, "DS:978e save_slot_exists_mask",
                s => s.Saves.SlotExistsMask,
                (s, v) => s.Saves.SlotExistsMask = v);
        layout.Int16(43116, "DS:a86c save_menu_choice",
                s => s.Saves.SlotChoice,
                (s, v) => s.Saves.SlotChoice = v);
        layout.Int16(21930, "DS:55aa slot_file_handle",
                s => s.Saves.SlotFileHandle,
                (s, v) => s.Saves.SlotFileHandle = v);
        layout.Int16(21932, "DS:55ac slot_scope_word",
                s => s.Saves.SlotLevel,
                (s, v) => s.Saves.SlotLevel = v);
        layout.Bytes(37872, SaveScreenState.SlotBlockLength, "DS:93f0 slot_block_copy",
                s => s.Saves.SlotBlock);
        layout.Bytes(21910, 16, "DS:5596 slot_number_text",
                s => s.Saves.Digits.Bytes);

        // Entries are in SaveText index order, not address order. Entry 0 ends at 16270+21=16291,
        // and save_file_name fills 16292 to 16301. From 16302 each text ends where another begins
        // (16302+4=16306, 16306+7=16313). Entry 1 at 16411 is the one that follows entry 14
        // (16397+14=16411), and entry 15 follows it (16411+21=16432).
        var saveTexts = new (int offset, int size)[] {
            (16270, 21),
            (16411, 21),
            (16302, 4),
            (16306, 7),
            (16313, 16),
            (16329, 12),
            (16341, 3),
            (16344, 2),
            (16346, 3),
            (16349, 9),
            (16358, 12),
            (16370, 12),
            (16382, 10),
            (16392, 5),
            (16397, 14),
            (16432, 22),
            (16454, 17),
            (16471, 22),
            (16493, 12),
            (16505, 24),
            (16529, 4),
            (16533, 13),
            (16546, 2),
            (16548, 25),
            (16573, 59),
            (16632, 57),
            (16689, 61),
            (16750, 29),
            (16779, 21)
        };
        for (int i = 0; i < saveTexts.Length; i++) {
            // C# shares one loop variable across all iterations, so the lambdas below need this
            // per-iteration copy; capturing i directly would make every closure read
            // Texts[saveTexts.Length].
            int index = i;
            var (offset, size) = saveTexts[index];
            // The x4 format gives the address in hex, so 16270 prints as 3f8e. Casting index to
            // SaveText names the entry by the enum member with that value, or by the plain number
            // when there is none.
            layout.Text(offset, size, $"DS:{offset:x4} save text {(SaveText)index}",
                    s => s.Saves.Texts[index],
                    (s, v) => s.Saves.Texts[index] = v);
        }
    }

    /// <summary>
    /// Being an expression-bodied property, this builds a fresh layout on every read. Its six Int16
    /// fields at 0x00 to 0x0A cover 12 bytes, with offsets relative to the start of one record.
    /// </summary>
    static StateLayout<Shape> ShapeLayout => new StateLayout<Shape>("Shape")
        .Int16(0x00, "+0x00 kind", r => r.Kind, (r, v) => r.Kind = v)
        .Int16(0x02, "+0x02 x1", r => r.X1, (r, v) => r.X1 = v)
        .Int16(0x04, "+0x04 y1", r => r.Y1, (r, v) => r.Y1 = v)
        .Int16(0x06, "+0x06 x2", r => r.X2, (r, v) => r.X2 = v)
        .Int16(0x08, "+0x08 y2", r => r.Y2, (r, v) => r.Y2 = v)
        .Int16(0x0A, "+0x0a colour", r => r.Color, (r, v) => r.Color = v);

    /// <summary>
    /// Registers count copies of the record layout back to back, with element i at offset + size*i
    /// reading table(s)[i]. With size 12 and offset 1000, element 2 starts at 1024. size must be at
    /// least the record's extent, or neighbouring elements overlap.
    /// </summary>
    static void Records<TRecord>(
        StateLayout<CampaignState> layout,
        int offset,
        string name,
        int size,
        int count,
        StateLayout<TRecord> record,
        Func<CampaignState, TRecord[]> table)
        where TRecord : class {
        for (int i = 0; i < count; i++) {
            int index = i;
            layout.Part(offset + size * index, $"{name}[{index}]", record, s => table(s)[index]);
        }
    }

    /// <summary>
    /// Element i gets a two-byte fixed pointer word at offset + 2*i holding addresses[i], plus the
    /// sizes[i] bytes at that address, taken from Buffers[i]. Index 3's pointer sits at offset+6.
    /// sizes is read with the same index, so it needs at least as many entries as addresses.
    /// </summary>
    static void BufferTable(
        StateLayout<CampaignState> layout,
        int offset,
        string name,
        int[] addresses,
        int[] sizes,
        Func<CampaignState, TextBufferTable> table) {
        for (int i = 0; i < addresses.Length; i++) {
            int index = i;
            layout.FixedPointer(offset + 2 * index, $"{name}[{index}]", addresses[index])
                .Bytes(addresses[index], sizes[index], $"{name}[{index}] text",
                    s => table(s).Buffers[index].Bytes);
        }
    }

    /// <summary>
    /// Uses the same pointer-plus-target scheme as BufferTable, but each target is a text of the
    /// paired size. It is read from and written back to table(s)[i], so the string array needs an
    /// entry for every pair.
    /// </summary>
    static void TextTable(
        StateLayout<CampaignState> layout,
        int offset,
        string name,
        (int address, int size)[] texts,
        Func<CampaignState, string[]> table) {
        for (int i = 0; i < texts.Length; i++) {
            int index = i;
            (int address, int size) = texts[index];
            layout.FixedPointer(offset + 2 * index, $"{name}[{index}]", address)
                .Text(address, size, $"{name}[{index}] text",
                    s => table(s)[index],
                    (s, v) => table(s)[index] = v);
        }
    }

    // dseg text tables: the address and size of each text, each reached through a fixed pointer.
    static readonly (int address, int size)[] MonthTexts = {
        (10888, 0x04), (10892, 0x04), (10896, 0x04), (10900, 0x04), (10904, 0x04), (10908, 0x04),
        (10912, 0x04), (10916, 0x04), (10920, 0x04), (10924, 0x04), (10928, 0x04), (10932, 0x04)
    };
    /// <summary>
    /// Addresses are contiguous, each being the previous address plus its size (5919+9=5928,
    /// 5928+7=5935). The last entry ends at 6755+6=6761, where SurnameTexts begins.
    /// </summary>
    static readonly (int address, int size)[] FirstNameTexts = {
        (5919, 0x09), (5928, 0x07), (5935, 0x06), (5941, 0x08), (5949, 0x06), (5955, 0x07),
        (5962, 0x08), (5970, 0x06), (5976, 0x08), (5984, 0x09), (5993, 0x05), (5998, 0x09),
        (6007, 0x09), (6016, 0x09), (6025, 0x05), (6030, 0x06), (6036, 0x06), (6042, 0x04),
        (6046, 0x06), (6052, 0x07), (6059, 0x06), (6065, 0x07), (6072, 0x06), (6078, 0x05),
        (6083, 0x08), (6091, 0x07), (6098, 0x05), (6103, 0x06), (6109, 0x04), (6113, 0x05),
        (6118, 0x08), (6126, 0x05), (6131, 0x06), (6137, 0x07), (6144, 0x07), (6151, 0x06),
        (6157, 0x07), (6164, 0x06), (6170, 0x07), (6177, 0x06), (6183, 0x07), (6190, 0x08),
        (6198, 0x06), (6204, 0x07), (6211, 0x08), (6219, 0x07), (6226, 0x09), (6235, 0x05),
        (6240, 0x09), (6249, 0x07), (6256, 0x08), (6264, 0x07), (6271, 0x06), (6277, 0x06),
        (6283, 0x08), (6291, 0x07), (6298, 0x07), (6305, 0x06), (6311, 0x06), (6317, 0x06),
        (6323, 0x07), (6330, 0x06), (6336, 0x08), (6344, 0x08), (6352, 0x07), (6359, 0x07),
        (6366, 0x05), (6371, 0x07), (6378, 0x07), (6385, 0x07), (6392, 0x07), (6399, 0x05),
        (6404, 0x06), (6410, 0x08), (6418, 0x08), (6426, 0x06), (6432, 0x07), (6439, 0x07),
        (6446, 0x09), (6455, 0x08), (6463, 0x05), (6468, 0x04), (6472, 0x05), (6477, 0x04),
        (6481, 0x04), (6485, 0x05), (6490, 0x05), (6495, 0x06), (6501, 0x08), (6509, 0x09),
        (6518, 0x05), (6523, 0x07), (6530, 0x06), (6536, 0x07), (6543, 0x07), (6550, 0x07),
        (6557, 0x05), (6562, 0x04), (6566, 0x06), (6572, 0x06), (6578, 0x05), (6583, 0x04),
        (6587, 0x06), (6593, 0x06), (6599, 0x07), (6606, 0x08), (6614, 0x06), (6620, 0x07),
        (6627, 0x08), (6635, 0x08), (6643, 0x09), (6652, 0x06), (6658, 0x07), (6665, 0x05),
        (6670, 0x07), (6677, 0x06), (6683, 0x05), (6688, 0x06), (6694, 0x05), (6699, 0x06),
        (6705, 0x08), (6713, 0x08), (6721, 0x07), (6728, 0x06), (6734, 0x07), (6741, 0x07),
        (6748, 0x07), (6755, 0x06)
    };
    /// <summary>
    /// Also contiguous, running from 6761 to 7198+9=7207.
    /// </summary>
    static readonly (int address, int size)[] SurnameTexts = {
        (6761, 0x07), (6768, 0x06), (6774, 0x08), (6782, 0x09), (6791, 0x08), (6799, 0x07),
        (6806, 0x07), (6813, 0x08), (6821, 0x08), (6829, 0x08), (6837, 0x06), (6843, 0x07),
        (6850, 0x07), (6857, 0x08), (6865, 0x0A), (6875, 0x09), (6884, 0x07), (6891, 0x05),
        (6896, 0x07), (6903, 0x06), (6909, 0x06), (6915, 0x06), (6921, 0x07), (6928, 0x07),
        (6935, 0x05), (6940, 0x07), (6947, 0x07), (6954, 0x06), (6960, 0x08), (6968, 0x08),
        (6976, 0x06), (6982, 0x07), (6989, 0x06), (6995, 0x05), (7000, 0x06), (7006, 0x07),
        (7013, 0x06), (7019, 0x07), (7026, 0x07), (7033, 0x07), (7040, 0x05), (7045, 0x06),
        (7051, 0x06), (7057, 0x07), (7064, 0x08), (7072, 0x08), (7080, 0x05), (7085, 0x07),
        (7092, 0x06), (7098, 0x05), (7103, 0x06), (7109, 0x06), (7115, 0x08), (7123, 0x08),
        (7131, 0x07), (7138, 0x06), (7144, 0x07), (7151, 0x06), (7157, 0x08), (7165, 0x07),
        (7172, 0x09), (7181, 0x09), (7190, 0x08), (7198, 0x09)
    };
    /// <summary>
    /// Contiguous from 11703 (11703+14=11717). The sixteen two-byte entries from 12162 to 12192
    /// step by 2, and the table ends at 12301+20=12321.
    /// </summary>
    static readonly (int address, int size)[] ClueLabelTexts = {
        (11703, 0x0e), (11717, 0x0d), (11730, 0x10), (11746, 0x0a), (11756, 0x0c), (11768, 0x0e),
        (11782, 0x09), (11791, 0x0b), (11802, 0x0e), (11816, 0x13), (11835, 0x0f), (11850, 0x0f),
        (11865, 0x12), (11883, 0x0c), (11895, 0x0a), (11905, 0x0d), (11918, 0x0d), (11931, 0x0d),
        (11944, 0x0a), (11954, 0x0c), (11966, 0x0e), (11980, 0x0d), (11993, 0x0e), (12007, 0x0c),
        (12019, 0x08), (12027, 0x09), (12036, 0x09), (12045, 0x0c), (12057, 0x08), (12065, 0x06),
        (12071, 0x0b), (12082, 0x07), (12089, 0x0a), (12099, 0x06), (12105, 0x08), (12113, 0x08),
        (12121, 0x0b), (12132, 0x0a), (12142, 0x0a), (12152, 0x0a), (12162, 0x02), (12164, 0x02),
        (12166, 0x02), (12168, 0x02), (12170, 0x02), (12172, 0x02), (12174, 0x02), (12176, 0x02),
        (12178, 0x02), (12180, 0x02), (12182, 0x02), (12184, 0x02), (12186, 0x02), (12188, 0x02),
        (12190, 0x02), (12192, 0x02), (12194, 0x11), (12211, 0x0d), (12224, 0x14), (12244, 0x0c),
        (12256, 0x13), (12275, 0x0d), (12288, 0x0d), (12301, 0x14)
    };
    /// <summary>
    /// Contiguous from 10344. The last text ends at 10874+14=10888, the first MonthTexts address,
    /// so the two tables abut.
    /// </summary>
    static readonly (int address, int size)[] ActivityPhraseTexts = {
        (10344, 0x0a), (10354, 0x10), (10370, 0x0e), (10384, 0x0f), (10399, 0x10), (10415, 0x0a),
        (10425, 0x10), (10441, 0x0c), (10453, 0x10), (10469, 0x10), (10485, 0x0a), (10495, 0x0c),
        (10507, 0x10), (10523, 0x08), (10531, 0x0c), (10543, 0x0f), (10558, 0x0f), (10573, 0x0c),
        (10585, 0x0f), (10600, 0x0c), (10612, 0x0e), (10626, 0x10), (10642, 0x0c), (10654, 0x0a),
        (10664, 0x0c), (10676, 0x0f), (10691, 0x0f), (10706, 0x0a), (10716, 0x11), (10733, 0x10),
        (10749, 0x0f), (10764, 0x0f), (10779, 0x0a), (10789, 0x11), (10806, 0x10), (10822, 0x0e),
        (10836, 0x0e), (10850, 0x0e), (10864, 0x0a), (10874, 0x0e)
    };
    /// <summary>
    /// Contiguous: 12482+18=12500 and 12500+19=12519, ending at 12593+18=12611.
    /// </summary>
    static readonly (int address, int size)[] ClueSourceTexts = {
        (12482, 0x12), (12500, 0x13), (12519, 0x14), (12539, 0x13), (12558, 0x10), (12574, 0x13),
        (12593, 0x12)
    };
    /// <summary>
    /// Contiguous from 10095 (10095+13=10108), ending at 10136+13=10149.
    /// </summary>
    static readonly (int address, int size)[] AlertTexts = {
        (10095, 0x0d), (10108, 0x09), (10117, 0x0b), (10128, 0x08), (10136, 0x0d)
    };

    /// <summary>
    /// The initializer runs once, when the type is initialized. C# runs the static initializers of
    /// one file in textual order, so the tables above are already assigned when Build is called.
    /// </summary>
    public static StateLayout<CampaignState> Layout { get; } = Build();
}
