import "weldevel"

rule gen.win.ransomnote
{
    condition:
        weldevel.filesystem.file_access_create(/\\how_to_decrypt\.txt$/i)
}
