/*
 * Assigns consecutive integer IDs, 1 through 10, to named textures; the enum is visible only
 * inside its assembly.
 */
namespace Common.Wpf.Controls
{
    enum TextureID
    {
        Cod3_headband_color_1 = 1,
        PX51_button_set1 = 2,
        PX51_button_set2 = 3,
        CoD_metal_grate  = 4,
        EARCUP_MESH      = 5,
        XP510_left_cup_logo = 6,
        left_earcup_text = 7,
        cod3_plate_2     = 8,
        cod3_plate_TB_logo = 9,
        Xp300_earcup_mesh2 = 10
    }
}
