# Stand-in for the trained CW network (cwnet.onnx / cwnet_eko.onnx): no trained model can be had
# here, so this writes an ONNX graph with no weights that computes the network's outputs from the
# audio itself. Per 2 ms frame (16 samples at 8 kHz): e = frame power in dB smoothed over ±2
# frames; key logit = e against the local peak (0.8 s back); confidence = peak against the floor
# (3 s back) in dB, both of e averaged over 50 ms, so that narrow-band noise does not look keyed; edge rows from the key's change; frequency row 0 (= freq_mid, 600 Hz). All
# rows are delayed by lookahead_frames, as the real network's are. It handles one clean tone; the
# program's own band-pass and decoding downstream do the rest.
# Run with Debian's python3-onnx:  python3 gen.py ../../models cwnet ; python3 gen.py ../../models cwnet_eko
import json, math, os, sys, onnx
from onnx import helper as h, TensorProto as TP
L, RB, FB = 12, 400, 1500          # lookahead (pools reach L-2, smoothing +2), peak/floor look-back, 2 ms frames
out, name = sys.argv[1], sys.argv[2]
def K(n, v, t=TP.FLOAT):
    d = [len(v)] if isinstance(v, list) else []
    return h.make_node("Constant", [], [n], value=h.make_tensor(n, t, d, v if isinstance(v, list) else [v]))
N = h.make_node
g = [K("c16", 16, TP.INT64), K("i0", [0], TP.INT64), K("i1", [1], TP.INT64), K("i2", [2], TP.INT64),
     K("shp3", [1, -1, 16], TP.INT64), K("pad1", [0, 0, 1, 0, 0, 0], TP.INT64), K("padL", [0, 0, L, 0, 0, 0], TP.INT64),
     K("eps", 1e-10), K("db", 10 / math.log(10)), K("m1", -1.0), K("k6", 6.0), K("off", 15.0), K("two", 2.0),
     K("m6", -6.0), K("klo", -12.0), K("khi", 12.0), K("clo", -20.0), K("chi", 30.0),
     N("Shape", ["audio"], ["s"]), N("Gather", ["s", "i1"], ["n"], axis=0), N("Div", ["n", "c16"], ["T"]),
     N("Mul", ["T", "c16"], ["Tn"]), N("Slice", ["audio", "i0", "Tn", "i1"], ["a"]),
     N("Reshape", ["a", "shp3"], ["fr"]), N("Mul", ["fr", "fr"], ["sq"]),
     N("ReduceMean", ["sq"], ["pw"], axes=[2], keepdims=0), N("Unsqueeze", ["pw", "i1"], ["pw3"]),
     N("AveragePool", ["pw3"], ["sm"], kernel_shape=[5], pads=[2, 2], count_include_pad=0),
     N("Add", ["sm", "eps"], ["sme"]), N("Log", ["sme"], ["lg"]), N("Mul", ["lg", "db"], ["e"]),
     N("MaxPool", ["e"], ["pk"], kernel_shape=[RB + L - 1], pads=[RB, L - 2]),
     N("AveragePool", ["e"], ["es"], kernel_shape=[25], pads=[12, 12], count_include_pad=0),
     N("Mul", ["es", "m1"], ["ne"]), N("MaxPool", ["ne"], ["nfl"], kernel_shape=[FB + 1], pads=[FB, 0]),
     N("Sub", ["e", "pk"], ["r"]), N("Add", ["r", "k6"], ["r6"]), N("Clip", ["r6", "klo", "khi"], ["kl"]),
     N("MaxPool", ["es"], ["pks"], kernel_shape=[RB - 11], pads=[RB - 12, 0]), N("Add", ["pks", "nfl"], ["snr"]), N("Sub", ["snr", "off"], ["c0"]), N("Clip", ["c0", "clo", "chi"], ["cf"]),
     N("Pad", ["kl", "pad1"], ["klp"], mode="edge"), N("Slice", ["klp", "i0", "T", "i2"], ["kprev"]),
     N("Sub", ["kl", "kprev"], ["d"]), N("Mul", ["d", "two"], ["d2"]), N("Add", ["d2", "m6"], ["up"]),
     N("Sub", ["m6", "d2"], ["dn"]), N("Sub", ["kl", "kl"], ["fq"]),
     N("Concat", ["kl", "up", "dn", "fq", "cf"], ["r0"], axis=1),
     N("Pad", ["r0", "padL"], ["r0p"], mode="constant"), N("Slice", ["r0p", "i0", "T", "i2"], ["raw"])]
m = h.make_model(h.make_graph(g, "cwnet_standin", [h.make_tensor_value_info("audio", TP.FLOAT, [1, "n"])],
                              [h.make_tensor_value_info("raw", TP.FLOAT, [1, 5, "t"])]),
                 opset_imports=[h.make_opsetid("", 17)])
m.ir_version = 8; onnx.checker.check_model(m); os.makedirs(out, exist_ok=True)
onnx.save(m, f"{out}/{name}.onnx")
json.dump({"fs": 8000, "frame": 16, "lookahead_frames": L, "receptive_field_frames": FB + 5, "pcen_len": 0,
           "heads": ["key", "edge_up", "edge_down", "freq", "conf"], "freq_mid": 600.0, "freq_scale": 200.0,
           "snr_scale": 1.0, "source_checkpoint": "standin-energy (no weights)"}, open(f"{out}/{name}.json", "w"))
