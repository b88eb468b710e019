/*
 * Checks that JSON.parse fills site objects from the service's array whatever the key order, with
 * some keys absent or null and Chinese text present, and that stringify's output parses back to
 * the same text.
 */
using System.Collections.Generic;
using PM25_in;
using Xunit;

public class JsonTests
{
    const string TwoStations = "[" +
        "{\"time_point\":\"2014-01-01T10:00:00Z\",\"station_code\":\"1141A\",\"so2\":12,\"quality\":\"良\",\"pm2_5\":85.5,\"aqi\":113,\"area\":\"上海\",\"position_name\":\"普陀\",\"co\":1.2,\"no2\":60,\"o3\":8,\"pm10\":120,\"primary_pollutant\":\"细颗粒物(PM2.5)\"}," +
        "{\"aqi\":0,\"area\":null,\"position_name\":null,\"primary_pollutant\":null,\"quality\":null,\"station_code\":null,\"time_point\":\"2014-01-01T11:00:00Z\",\"pm10\":33}]";

    [Fact]
    public void ParseReadsTheServiceFieldsInAnyOrderAndStringifyRoundTrips()
    {
        List<site> sites = JSON.parse<List<site>>(TwoStations);

        Assert.Equal(2, sites.Count);
        Assert.Equal("1141A", sites[0].station_code);
        Assert.Equal("2014-01-01T10:00:00Z", sites[0].time_point);
        Assert.Equal("普陀", sites[0].position_name);
        Assert.Equal(85.5, sites[0].pm2_5);
        Assert.Equal(113, sites[0].aqi);
        Assert.Equal(1.2, sites[0].co);
        Assert.Equal(12, sites[0].so2);
        // Null strings stay null, and a numeric key that is absent, like co here, reads as 0.
        Assert.Null(sites[1].station_code);
        Assert.Null(sites[1].area);
        Assert.Equal(33, sites[1].pm10);
        Assert.Equal(0, sites[1].co);

        List<site> again = JSON.parse<List<site>>(JSON.stringify(sites));
        // Comparing the two stringify outputs checks the round trip without comparing the objects
        // field by field.
        Assert.Equal(JSON.stringify(sites), JSON.stringify(again));
        Assert.Equal("细颗粒物(PM2.5)", again[0].primary_pollutant);
        Assert.Equal(85.5, again[0].pm2_5);
        Assert.Null(again[1].quality);
    }
}
