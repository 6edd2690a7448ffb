using System.Text.Json;
using System.Text.Json.Serialization;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tracks;

/// <summary>
/// Definicao JSON de uma pista. Pontos em metros (X, Y, Z), eixo Y = altura (sobe).
/// Pista CICLICA: o ultimo ponto conecta ao primeiro (Catmull-Rom fechado).
/// Largura e ressalto por kerb configuraveis.
/// </summary>
public sealed class TrackDefinition
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Nova pista";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Largura do asfalto quando o ponto nao define Width (metros).</summary>
    public float DefaultWidthM { get; set; } = 8f;
    /// <summary>Faixa de runoff (grama) a partir da borda da pista.</summary>
    public float RunoffM { get; set; } = 6f;
    /// <summary>Largura do kerb na borda.</summary>
    public float KerbWidthM { get; set; } = 1f;
    /// <summary>Ressalto maximo do kerb (metros, onda senoidal).</summary>
    public float KerbHeightM { get; set; } = 0.015f;
    /// <summary>Modo de kerb: auto | manual | none.</summary>
    public string KerbMode { get; set; } = "auto";
    /// <summary>Raio de curva abaixo do qual o interior ganha kerb no modo auto.</summary>
    public float AutoKerbMaxRadiusM { get; set; } = 30f;
    public List<KerbDef> Kerbs { get; set; } = new();
    public List<ControlPoint> Points { get; set; } = new();
    public GeoReference? Geo { get; set; }
    public BackgroundImage? Background { get; set; }
    /// <summary>Limites de setor como fracao da volta (ordenados). Setor i vai da fracao i à fracao i+1.</summary>
    public float[] SectorFractions { get; set; } = new[] { 0.33333334f, 0.6666667f };
    /// <summary>Metros atras da linha de largada (no sentido contrario ao da volta) onde fica a grade.</summary>
    public float GridOffsetM { get; set; } = 15f;
    public SurfaceGrip Grip { get; set; } = new();

    public static TrackDefinition Load(string path) =>
        JsonSerializer.Deserialize<TrackDefinition>(File.ReadAllText(path), KartParams.JsonOptions) ?? new TrackDefinition();

    public void Save(string path)
    {
        // The target directory is created first, so saving to a new folder works. Full-path
        // resolution gives a parent directory even for a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, KartParams.JsonOptions));
    }

    public TrackDefinition Clone() =>
        JsonSerializer.Deserialize<TrackDefinition>(JsonSerializer.Serialize(this, KartParams.JsonOptions), KartParams.JsonOptions)!;
}

/// <summary>Ponto de controle definido pelo utilizador (planta em X/Z, metros).</summary>
public sealed class ControlPoint
{
    public float X { get; set; }
    public float Z { get; set; }
    /// <summary>Override da largura neste ponto; null = usa DefaultWidthM.</summary>
    public float? Width { get; set; }
    /// <summary>Cota do ponto, em metros.</summary>
    public float Y { get; set; }
    /// <summary>Inclinação transversal em graus (+ = inclina para a esquerda).</summary>
    public float BankDeg { get; set; }

    public ControlPoint() { }
    public ControlPoint(float x, float z, float? width = null, float y = 0f, float bankDeg = 0f)
    {
        X = x;
        Z = z;
        Width = width;
        Y = y;
        BankDeg = bankDeg;
    }
}

/// <summary>KERB ao longo de uma faixa em distância estacionária em metros. Side left/right é relativo à linha de centro.</summary>
public sealed class KerbDef
{
    public float StartM { get; set; }
    public float EndM { get; set; }
    public string Side { get; set; } = "left";
}

/// <summary>
/// Aderência por superfície (mu colocado no contacto). A relva penaliza também com resistência ao rolamento.
/// </summary>
public sealed class SurfaceGrip
{
    public float Asphalt { get; set; } = 1.00f;
    public float Kerb { get; set; } = 0.95f;
    public float Grass { get; set; } = 0.55f;
    public float GrassRollingResistance { get; set; } = 0.06f;
}

public sealed class GeoReference
{
    public double OriginLat { get; set; }
    public double OriginLon { get; set; }
}

/// <summary>Imagem de referência de fundo (ortofoto/mapa); não é geometria nem aderência.</summary>
public sealed class BackgroundImage
{
    public string Path { get; set; } = "";
    /// <summary>Metros por pixel da imagem.</summary>
    public float MetersPerPixel { get; set; } = 0.25f;
    public float OffsetX { get; set; }
    public float OffsetZ { get; set; }
    /// <summary>0..1; 0 desliga sem remover a imagem.</summary>
    public float Opacity { get; set; } = 0.6f;
}
