/*
 * Loads two ONNX face models and uses them to turn faces found in images into feature vectors,
 * then ranks images by how closely their faces match a query vector. EnsureModelsAsync must finish
 * before Extract or Search is called. It downloads and hash-checks any model file that is missing
 * or wrong, then loads the detector and the recognizer. Extract finds faces, aligns each one to a
 * 112×112 crop and runs it through the recognizer. It caches the result for each file version.
 * Search calls Extract for each item and keeps items whose best cosine score reaches the
 * threshold.
 */
using System.IO; using System.Net.Http; using System.Security.Cryptography; using ImageMagick; using OpenCvSharp; using OpenCvSharp.Dnn; using Luma.Models;
namespace Luma.Services;
public sealed record FaceFeature(byte[] Preview, float[] Vector);
public sealed record FaceMatch(ImageItem Item, double Similarity);
public sealed record FaceSearchResult(IReadOnlyList<FaceMatch> Matches, IReadOnlyList<string> Errors);
public sealed class FaceService : IDisposable
{
    /// <summary>
    /// One client is shared by every instance, with a five-minute timeout.
    /// </summary>
    private static readonly HttpClient Client=new() { Timeout=TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Each entry is a remote folder, a local file name and the expected SHA-256 hex digest.
    /// EnsureModelsAsync reads them by position: index 0 is the detector and index 1 is the
    /// recognizer.
    /// </summary>
    private static readonly (string Directory,string File,string Sha256)[] Models=[("face_detection_yunet","face_detection_yunet_2023mar.onnx","8f2383e4dd3cfbb4553ea8718107fc0423210dc964f9f4280604804ed2552fa4"),("face_recognition_sface","face_recognition_sface_2021dec.onnx","0ba9fbfa01b5270c96627c4ef784da859931e02f04419c829e83484087c34e79")];
    /// <summary>
    /// Maps a key built from item id, last-write ticks and file length to the faces found, so an
    /// edited file misses the cache.
    /// </summary>
    private readonly Dictionary<string,List<FaceFeature>> cache=[];
    private FaceDetectorYN? detector;
    private Net? recognizer;
    public async Task EnsureModelsAsync(IProgress<string>? progress,CancellationToken ct)
    {
        // The detector is assigned only after the recognizer loads, so a non-null detector means
        // both models are ready.
        if(detector is not null) return;
        var base_=Path.Combine(SettingsStore.DataDirectory,"models"); Directory.CreateDirectory(base_);
        foreach(var m in Models)
        {
            var path=Path.Combine(base_,m.File);
            // A file that exists with the right hash is kept; a missing or mismatched file is
            // downloaded again.
            if(File.Exists(path)&&await HashMatches(path,m.Sha256,ct)) continue;
            progress?.Report("얼굴 검색 모델 다운로드 중 · 최초 1회, 약 39 MB");
            // A unique temporary name keeps a partial download away from the final path.
            var temp=path+"."+Guid.NewGuid().ToString("N")+".download";
            try { using var response=await Client.GetAsync("https://media.githubusercontent.com/media/opencv/opencv_zoo/main/models/"+m.Directory+"/"+m.File,HttpCompletionOption.ResponseHeadersRead,ct); response.EnsureSuccessStatusCode(); await using(var file=File.Create(temp)) await response.Content.CopyToAsync(file,ct);
                // The hash is checked before the move, so an unverified file never replaces the
                // model path.
                if(!await HashMatches(temp,m.Sha256,ct)) throw new IOException("얼굴 모델 파일 검증에 실패했습니다. 다시 시도해 주세요.");
                // Overwriting replaces a file whose hash did not match.
                File.Move(temp,path,true); }
            finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        // This OpenCV thread count is set for the whole process, not just this instance.
        ct.ThrowIfCancellationRequested(); Cv2.SetNumThreads(2);
        // The 960×960 input size matches the canvas that Extract pads every image to. By OpenCV's
        // parameter order, the two floats are the score and NMS thresholds.
        var d=FaceDetectorYN.Create(Path.Combine(base_,Models[0].File),"",new Size(960,960),.8f,.3f);
        // If the recognizer fails to load, the new detector is disposed and both fields stay
        // unset.
        try { recognizer=Net.ReadNetFromONNX(Path.Combine(base_,Models[1].File)); detector=d; } catch { d.Dispose(); throw; }
    }
    /// <summary>
    /// The hex digest is compared case-insensitively, so the expected value may be upper or lower
    /// case.
    /// </summary>
    private static async Task<bool> HashMatches(string path,string expected,CancellationToken ct)
    { await using var stream=File.OpenRead(path); return Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).Equals(expected,StringComparison.OrdinalIgnoreCase); }
    public List<FaceFeature> Extract(ImageItem item,CancellationToken ct)
    {
        // Extract works only after EnsureModelsAsync has completed.
        if(detector is null||recognizer is null) throw new InvalidOperationException("얼굴 검색 모델이 준비되지 않았습니다.");
        var key=$"{item.Id}|{File.GetLastWriteTimeUtc(item.FilePath).Ticks}|{new FileInfo(item.FilePath).Length}";
        // A cache hit returns the same list instance, so every caller shares it.
        if(cache.TryGetValue(key,out var cached)) return cached;
        using var source=ImageService.Read(item,ct);
        // Only images larger than 960 on a side shrink, keeping aspect ratio; for example,
        // 1920×1080 becomes 960×540 and smaller images stay unchanged.
        source.Resize(new MagickGeometry(960,960){Greater=true});
        source.BackgroundColor=MagickColors.Black;
        // Padding with black at the top-left makes the input match the detector size while
        // landmark coordinates stay in the resized image's frame.
        source.Extent(960,960,Gravity.Northwest);
        // A BMP round trip turns the Magick image into an OpenCV Mat with three colour channels.
        using var mat=Cv2.ImDecode(source.ToByteArray(MagickFormat.Bmp),ImreadModes.Color);
        using var faces=new Mat();
        detector.Detect(mat,faces);
        var result=new List<FaceFeature>();
        // Each row of faces is one detection; no rows gives an empty list, which is still cached.
        for(var row=0;row<faces.Rows;row++)
        {
            ct.ThrowIfCancellationRequested();
            using var aligned=new Mat();
            using var transform=Alignment(faces,row);
            Cv2.WarpAffine(mat,aligned,transform,new Size(112,112),InterpolationFlags.Linear,BorderTypes.Constant);
            // swapRB reorders the channels, and scale 1 with a zero mean passes raw pixel values
            // to the recognizer.
            using var blob=CvDnn.BlobFromImage(aligned,1.0,new Size(112,112),new Scalar(0,0,0),swapRB:true,crop:false);
            recognizer.SetInput(blob);
            using var output=recognizer.Forward();
            output.GetArray(out float[] vector);
            // The JPEG preview is the aligned 112×112 crop, not the original region.
            result.Add(new(aligned.ToBytes(".jpg"),vector));
        }
        // The cache is emptied all at once when it reaches 2000 entries instead of evicting single
        // keys.
        if(cache.Count>=2000) cache.Clear();
        cache[key]=result;
        return result;
    }
    /// <summary>
    /// Builds the least-squares similarity transform (rotation, uniform scale, translation) that
    /// maps a face's five landmarks onto fixed positions in a 112×112 crop.
    /// </summary>
    private static Mat Alignment(Mat faces,int row)
    {
        // The source points are read from columns 4 to 13 of the detection row as five x,y pairs.
        double[] target={38.2946,73.5318,56.0252,41.5493,70.7299},
            targetYs={51.6963,51.5014,71.7366,92.3655,92.2041},
            source=Enumerable.Range(0,5).Select(i=>(double)faces.At<float>(row,4+i*2)).ToArray(),
            sourceY=Enumerable.Range(0,5).Select(i=>(double)faces.At<float>(row,5+i*2)).ToArray();
        double centerX=source.Average(),centerY=sourceY.Average(),targetX=target.Average(),targetY=targetYs.Average();
        double dot=0,cross=0,squared=0;
        for(var i=0;i<5;i++)
        {
            double sx=source[i]-centerX,sy=sourceY[i]-centerY;
            dot+=sx*(target[i]-targetX)+sy*(targetYs[i]-targetY);
            cross+=sx*(targetYs[i]-targetY)-sy*(target[i]-targetX);
            squared+=sx*sx+sy*sy;
        }
        // This rejects landmarks that all sit at one point, which would divide by nearly zero.
        if(squared<1e-3) throw new InvalidDataException("얼굴 특징점을 정렬할 수 없습니다.");
        // Example: if the source points equal the targets, dot equals squared and cross is 0, so
        // a=1, b=0 and the transform is the identity. Source points spread twice as wide give
        // a=0.5.
        var a=dot/squared; var b=cross/squared;
        var transform=new Mat(2,3,MatType.CV_64FC1);
        // The translation sends the source centroid to the target centroid once rotation and scale
        // are applied.
        transform.Set(0,0,a); transform.Set(0,1,-b); transform.Set(0,2,targetX-a*centerX+b*centerY);
        transform.Set(1,0,b); transform.Set(1,1,a); transform.Set(1,2,targetY-b*centerX-a*centerY);
        return transform;
    }
    public FaceSearchResult Search(FaceFeature query,IReadOnlyList<ImageItem> items,double threshold,IProgress<string>? progress,CancellationToken ct)
    {
        var matches=new List<FaceMatch>();
        var errors=new List<string>();
        for(var i=0;i<items.Count;i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"얼굴 검색 {i+1} / {items.Count} · {items[i].Name}");
            try
            {
                // An image's score is its best face's cosine; an image with no faces scores -1 and
                // passes only a threshold of -1 or lower.
                var score=Extract(items[i],ct).Select(f=>Cosine(query.Vector,f.Vector)).DefaultIfEmpty(-1).Max();
                if(score>=threshold) matches.Add(new(items[i],score));
            }
            catch(OperationCanceledException) { throw; }
            catch(Exception exception) { errors.Add($"{items[i].Name}: {exception.Message}"); }
        }
        // Matches come back with the highest similarity first.
        return new(matches.OrderByDescending(m=>m.Similarity).ToList(),errors);
    }
    public static double Cosine(float[] a,float[] b)
    {
        // A length mismatch or an empty vector returns -1, the lowest cosine, instead of throwing.
        if(a.Length!=b.Length||a.Length==0) return -1;
        double dot=0,left=0,right=0;
        for(var i=0;i<a.Length;i++){ dot+=(double)a[i]*b[i]; left+=(double)a[i]*a[i]; right+=(double)b[i]*b[i]; }
        // Example: a=[1,0] and b=[1,1] give 1/√(1·2) ≈ 0.707; a zero vector returns -1.
        return left==0||right==0?-1:dot/Math.Sqrt(left*right);
    }
    public void Dispose() { detector?.Dispose(); recognizer?.Dispose(); cache.Clear(); }
}
